/*
 * Shows incoming notifications: GET renders the view, and POST places the form field "data" into a
 * small markup block with a Home button in ViewBag.DynamicCode.
 */
using System;
using System.Net;
using Microsoft.AspNetCore.Mvc;

namespace RefundProcess.Controllers
{
    public class NotificationController : Controller
    {
        public IActionResult Index()
        {
            return View();
        }

        [HttpPost]
        public IActionResult Index(string data)
        {
            // Encoding makes the posted characters appear as text.
            ViewBag.DynamicCode = @"
	        <p>
                <u>Notification Incomming...</u>
                <br />
                <b>Data is: </b> " + WebUtility.HtmlEncode(data) + @"
            </p>
            <button onclick='window.location = ""/""'>Home</button>";

            return View();
        }
    }
}
