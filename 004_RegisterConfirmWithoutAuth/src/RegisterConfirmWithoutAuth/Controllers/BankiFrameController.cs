using System;
using System.Text;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using RegisterConfirmWithoutAuth.Models;

namespace RegisterConfirmWithoutAuth.Controllers
{
    /// <summary>
    /// Serves the iframe page that Index embeds after a "0000" register response. It keeps no state
    /// of its own.
    /// </summary>
    public class BankiFrameController : Controller
    {
        //Action for the BankiFrame view, displays the iframe that lets the user visit the bank website, and sets the view data values.
        public IActionResult Index()
        {
            //Binding the acsUrl, PaReq and Md to the returned register API response.
            var bankiFrame = new BankiFrame
            {
                ACSURL = HttpContext.Session.GetString("R3"),
                PAReq = HttpContext.Session.GetString("R4"),
                MD = HttpContext.Session.GetString("R5"),
            };

            //Storing message for display on the page.
            ViewBag.Message = bankiFrame;

            return View();
        }
    }
}
