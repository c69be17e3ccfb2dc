/*
 * Serves the page shown inside the iframe that IndexController renders. It copies the R3, R4 and
 * R5 values, which IndexController saved in session after a 0000 register reply, into a BankiFrame
 * model that the view gets through ViewBag.Message.
 */
using System;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.Extensions.Configuration;
using System.Xml.XPath;
using System.Text;
using System.Net.Http;
using System.Web;

using RegisterConfirmWithoutAuth.Models;

namespace RegisterConfirmWithoutAuth.Controllers
{
	public class BankiFrameController : Controller
    {
        private IConfiguration _configuration;
        public BankiFrameController(IConfiguration Configuration)
        {
            _configuration = Configuration;
        }
        
        public IActionResult Index()
        {
            // Each value is null if IndexController has not yet stored it in this session or the
            // session has expired.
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
