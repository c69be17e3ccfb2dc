/*
 * Renders a page from three session values copied into a BankiFrame model, which the view receives
 * through ViewBag.Message because View() is called without a model.
 */
using Microsoft.AspNetCore.Mvc;
using System.Text;
using Microsoft.AspNetCore.Http;
using SaleWithDCC.Models;
using System;

namespace SaleWithDCC.Controllers
{
    public class BankiFrameController : Controller
    {
        public IActionResult Index()
        {
            BankiFrame model = new SaleWithDCC.Models.BankiFrame();
            model.ACSURL = HttpContext.Session.GetString("R3");
            model.PAReq = HttpContext.Session.GetString("R4");
            model.MD = HttpContext.Session.GetString("R5");
            ViewBag.Message = model;

            return View();
        }
    }
}
