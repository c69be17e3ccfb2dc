/*
 * Serves the page shown inside the 3D Secure iframe. It copies the R3, R4 and R5 values that
 * IndexController saved in session into a BankiFrame model on ViewBag.Message.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using RegisterConfirmWithoutAuth.Models;

namespace RegisterConfirmWithoutAuth.Controllers
{
    public class BankiFrameController : Controller
    {
        public IActionResult Index()
        {
            //Read The Info From The Session
            var model = new BankiFrame
            {
                ACSURL = HttpContext.Session.GetString("R3"),
                PAReq = HttpContext.Session.GetString("R4"),
                MD = HttpContext.Session.GetString("R5")
            };
            ViewBag.Message = model;

            return View();
        }

    }
}
