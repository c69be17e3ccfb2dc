/*
 * Sends a refund request taken from a posted form to a remote service and shows the result. The
 * GET action renders the form. The POST action copies API settings from configuration into session
 * and reads them back. It uses them to build a url-encoded body holding credentials, a fresh
 * message id, the "refund" signature and an XML Data block, then posts that body and waits for the
 * reply. The first R1 and R2 elements of the XML reply pick the success or error markup placed in
 * ViewBag.DynamicCode.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using System;
using System.IO;
using System.Net;
using System.Security;
using System.Text;
using System.Xml;

namespace HostedPaymentsPage.Controllers
{
    public class IndexController : Controller
    {
        /// <summary>
        /// Injected by the constructor; keys under the "APIDetails" section are read on every POST.
        /// </summary>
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
        public IActionResult Index(string TxCode, string TotalAmount, string Reason)
        {
            ViewBag.FormVisible = true;

            // These values are written to session and then read straight back below, so session
            // middleware must be set up for this request.
            HttpContext.Session.SetString("Username", _configuration["APIDetails:Username"]);
            HttpContext.Session.SetString("Password", _configuration["APIDetails:Password"]);
            HttpContext.Session.SetString("VendorID", _configuration["APIDetails:VendorID"]);
            HttpContext.Session.SetString("NotificationURL", _configuration["APIDetails:NotificationURL"]);

            HttpWebRequest PaymentRequest = (HttpWebRequest)WebRequest.Create(_configuration["APIDetails:ServiceURL"]);
            string PRParams = "username=" + WebUtility.UrlEncode(HttpContext.Session.GetString("Username"));
            PRParams += "&password=" + WebUtility.UrlEncode(HttpContext.Session.GetString("Password"));

            // A new GUID on each call gives every request its own message id.
            PRParams += "&messageId=" + Guid.NewGuid().ToString();
            PRParams += "&ApiSignature=refund";
            // The user's fields are XML-escaped before insertion, and the whole XML block is then
            // URL-encoded as one form value; for example a Reason of "A&B" becomes "A&amp;B" in
            // the XML and "A%26amp%3BB" in the body.
            PRParams += "&Data=" + WebUtility.UrlEncode(@"<R>
	            <R1>" + SecurityElement.Escape(TxCode) + @"</R1>
	            <R2>" + SecurityElement.Escape(TotalAmount) + @"</R2>
	            <R3>" + SecurityElement.Escape(Reason) + @"</R3>
                <R4>" + HttpContext.Session.GetString("VendorID") + @"</R4>
                <R5>" + HttpContext.Session.GetString("NotificationURL") + @"</R5>
            </R>");

            PaymentRequest.Method = "POST";
            PaymentRequest.ContentType = "application/x-www-form-urlencoded";

            // The body is sent as UTF-8 bytes, and closing the stream ends the request body before
            // GetResponse is called.
            byte[] buffer = Encoding.UTF8.GetBytes(PRParams);
            Stream PRStreamWriter = PaymentRequest.GetRequestStream();
            PRStreamWriter.Write(buffer, 0, buffer.Length);
            PRStreamWriter.Close();

            using HttpWebResponse PRResponse = (HttpWebResponse)PaymentRequest.GetResponse();
            string responseString = new StreamReader(PRResponse.GetResponseStream()).ReadToEnd();

            //Process the response
            XmlDocument ResponseXML = new XmlDocument();
            // A null resolver stops the parser from fetching external resources named in the
            // reply.
            ResponseXML.XmlResolver = null;
            ResponseXML.LoadXml(responseString);
            XmlNodeList ErrCode = ResponseXML.GetElementsByTagName("R1");
            XmlNodeList Return = ResponseXML.GetElementsByTagName("R2");

            // Only the first R1 text is compared, and any value but "0054" takes the error branch,
            // whose R2 text is HTML-encoded before it goes into the markup.
            if (ErrCode[0].InnerText == "0054")
                ViewBag.DynamicCode = @"
	            <p><u>0054 Successful Refund</u></p>
                <button onclick='window.location = ""/""'>Home</button>";
            else
                ViewBag.DynamicCode = @"
                <p><u>An error occurred.</u> Error: " + WebUtility.HtmlEncode(Return[0].InnerText) + @"</p>
                <button onclick='window.location = ""/""'>Home</button>";

            return View();
        }
    }
}
