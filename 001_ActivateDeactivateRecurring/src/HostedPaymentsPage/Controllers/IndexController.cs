/*
 * Handles a page that activates or deactivates recurring billing through a remote service. The GET
 * action only renders the view. The POST action stores API credentials from configuration in the
 * session. It reads them back to build a form-encoded request whose Data field is a small XML
 * document carrying rbid and rbstatus, and sends it to the configured service URL. It then parses
 * the XML reply and puts an HTML message into ViewBag.DynamicCode for the view to show.
 */
using System;
using System.IO;
using System.Net;
using System.Security;
using System.Text;
using System.Xml;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;

namespace HostedPaymentsPage.Controllers
{
    public class IndexController : Controller
    {
        private IConfiguration _configuration;
        public IActionResult Index()
        {
            return View();
        }

        public IndexController(IConfiguration Configuration)
        {
            _configuration = Configuration;
        }

        [HttpPost]
        public IActionResult Index(string rbid, string rbstatus)
        {
            ViewBag.FormVisible = true;

            HttpContext.Session.SetString("Username", _configuration["APIDetails:Username"]);
            HttpContext.Session.SetString("Password", _configuration["APIDetails:Password"]);
            string targetURI = _configuration["APIDetails:ServiceURL"];

			HttpWebRequest myRequest = (HttpWebRequest)WebRequest.Create(targetURI);
			string postData = "username=" + WebUtility.UrlEncode(HttpContext.Session.GetString("Username"));
			postData += "&password=" + WebUtility.UrlEncode(HttpContext.Session.GetString("Password"));
			// Each submission gets a fresh GUID as its messageId.
			postData += "&messageId=" + System.Guid.NewGuid().ToString();
			postData += "&ApiSignature=deactivaterecurringbilling";
			// Escaping rbid and rbstatus keeps characters such as < or & from changing the XML
			// structure, and the whole fragment is then URL-encoded as one form field.
			postData += "&Data=" + WebUtility.UrlEncode(@"
            <R>
	            <R1>" + SecurityElement.Escape(rbid) + @"</R1>
	            <R2>" + SecurityElement.Escape(rbstatus) + @"</R2>
            </R>");

			myRequest.Method = "POST";
			myRequest.ContentType = "application/x-www-form-urlencoded";

			byte[] data = Encoding.UTF8.GetBytes(postData);

			// Closing the stream finishes the body before GetResponse sends the request and waits
			// for the reply.
			Stream requestStream = myRequest.GetRequestStream();
			requestStream.Write(data, 0, data.Length);
			requestStream.Close();

			using HttpWebResponse myResponse = (HttpWebResponse)myRequest.GetResponse();

			using StreamReader reader = new StreamReader(myResponse.GetResponseStream());
			string responseFromServer = reader.ReadToEnd();

			XmlDocument responseDocument = new XmlDocument();
			responseDocument.LoadXml(responseFromServer);
			// R1 carries the error code and R2 the status text; if the reply has no R2 element,
			// the [0] lookups below throw.
			XmlNodeList xnlError = responseDocument.GetElementsByTagName("R1");
			XmlNodeList xnlErrorDesc = responseDocument.GetElementsByTagName("R2");

			// Only exact matches of these two strings count as success, so any other text,
			// including different casing, lands in the error branch.
			if(xnlErrorDesc[0].InnerText == "Activate RecurringBilling Successful")
			{
				ViewBag.DynamicCode = @"
	            <div style='color:black;padding:10px;'>
	                <p style='font-weight: 400;font-size: 20px;'>
		                <u><b>0043 - Recurring Billing Is Now Activated!</b></u>
	                </p>
                </div>
                <button onclick='window.location = window.location.href.split(""?"")[0];'>Home</button>";
			}
			else if(xnlErrorDesc[0].InnerText == "Deactivate RecurringBilling Successful")
			{
				ViewBag.DynamicCode = @"
	            <div style='color:black;padding:10px;'>
	                <p style='font-weight: 400;font-size: 20px;'>
		                <u><b>0043 - Recurring Billing Is Now Deactivated!</b></u>
	                </p>
                </div>
                <button onclick='window.location = window.location.href.split(""?"")[0];'>Home</button>";
			}
			else
			{
				// The service's code and description are HTML-encoded before being placed in the
				// markup.
				ViewBag.DynamicCode = @"
                <div style='color:black;padding:10px;'>
	                <p style='font-weight: 400;font-size: 20px;'>
		                <u><b>An Error Occurred!</b></u>
		                <hr>
		                <br>
		                <b>Error Code</b>: <u>" + WebUtility.HtmlEncode(xnlError[0].InnerText) + @"</u>
		                <br>
		                <b>Error Description</b>: <u>" + WebUtility.HtmlEncode(xnlErrorDesc[0].InnerText) + @"</u>
	                </p>
                </div>
                <button onclick='window.location = window.location.href.split(""?"")[0];'>Home</button>";
			}

            return View();
        }
    }
}
