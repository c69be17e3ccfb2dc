/*
 * Reads three session strings into a BankiFrame and renders the Index view with it.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using SaleWithPreAuth.Models;

namespace SaleWithPreAuth.Controllers
{
    public class BankiFrameController : Controller
    {
        public IActionResult Index()
        {
            var model = new BankiFrame()
            {
                ACSURL = HttpContext.Session.GetString("R3"),
                PAReq = HttpContext.Session.GetString("R4"),
                MD = HttpContext.Session.GetString("R5")
            };
            // Passed through ViewBag rather than View(model), so the view has to read
            // ViewBag.Message.
            ViewBag.Message = model;

            return View();
        }
    }
}
