/*
 * Receives the PaRes posted back after 3D Secure authentication and sends a confirm request to the
 * same service URL. It reuses the credentials, VendorID and TxCode that IndexController stored in
 * session, so it only works while that session is still alive. The R1 code in the reply selects
 * the result markup placed in ViewBag.DynamicCode.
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

namespace RegisterConfirmWithoutAuth.Controllers
{
    public class TermURLController : Controller
    {
        private IConfiguration _configuration;

        public TermURLController(IConfiguration Configuration)
        {
            _configuration = Configuration;
        }

        /// <summary>
        /// The action is named index in lower case; MVC matches action names case-insensitively, so
        /// the default route still reaches it.
        /// </summary>
        [HttpPost]
        public IActionResult index(string PaRes)
        {
            // Each value is null if the session has expired or IndexController never ran in it.
            // With the one-minute idle timeout set in Startup, the confirm must follow
            // registration quickly.
            string username = HttpContext.Session.GetString("Username");
            string password = HttpContext.Session.GetString("Password");
            string vendorId = HttpContext.Session.GetString("VendorID");
            string txcode = HttpContext.Session.GetString("TxCode");

            #region Construct Token Object

            // Now that we have the Webrequest object we need to format it to the acquirer example.

            // Create the POST request
            HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(_configuration["APIDetails:ServiceURL"]);

            // POST required values

            string poststr = "username=" + WebUtility.UrlEncode(username);
            poststr += "&password=" + WebUtility.UrlEncode(password);
            poststr += "&messageId=" + Guid.NewGuid();
            poststr += "&ApiSignature=confirm";
            // PaRes is XML-escaped, so characters such as < or & in the posted value become
            // entities instead of markup.
            poststr += "&Data=" + WebUtility.UrlEncode(@"
            <R>
                <R1>" + SecurityElement.Escape(PaRes) + @"</R1>
                <R2>" + txcode + @"</R2>
                <R3>" + vendorId + @"</R3>
            </R>");

            // These must be set before GetRequestStream; the body is then written and closed
            // before GetResponse sends it.
            webRequest.Method = "POST";
            webRequest.ContentType = "application/x-www-form-urlencoded";

            //convert the POST body to a byte arrayav
            byte[] byteArray = Encoding.UTF8.GetBytes(poststr);
            // Get the request stream.
            Stream dataStream = webRequest.GetRequestStream();
            dataStream.Write(byteArray, 0, byteArray.Length);
            // Close the Stream object.
            dataStream.Close();

            #endregion

            #region Submit Web Request

            //Retrieve Web Response
            using HttpWebResponse webResponse = (HttpWebResponse)webRequest.GetResponse();
            string responseString = new StreamReader(webResponse.GetResponseStream()).ReadToEnd();

            XmlDocument xml = new XmlDocument();
            xml.LoadXml(responseString);

            // As in IndexController, the first R1 is the result code and the first R2 its
            // description. Unlike registration, 0000 is not handled here and falls to the error
            // branch.
            XmlNodeList R1 = xml.GetElementsByTagName("R1");
            XmlNodeList R2 = xml.GetElementsByTagName("R2");

            if (R1[0].InnerText == "0008") // Confirmation Received
            {
                ViewBag.DynamicCode = @"
	            <div style='color:black;padding:10px;'>
	                <p style='font-weight: 400;font-size: 20px;'>
	                    <u><b>0008 - Confirmation Received</b></u>, Confirmation Notification Will Be Sent To The Notification URL
                    </p>
                </div>";
            }
            else if (R1[0].InnerText == "0044") // Transaction Successful
            {
                ViewBag.DynamicCode = @"
	            <div style='color:black;padding:10px;'>
	                <p style='font-weight: 400;font-size: 20px;'>
	                    <u><b>0044 - Successful Transaction</b></u>
                    </p>
                </div>";
            }
            else // An Error Occurred
            {
                // The error description is HTML-encoded before being placed in the markup.
                ViewBag.DynamicCode = @"
                <div style='color:black;padding:10px;'>
	                <p style='font-weight: 400;font-size: 20px;'>
		                <u><b>An Error Occurred!</b></u>
		                <hr>
		                <br>
		                <b>Error Code</b>: <u>" + R1[0].InnerText + @"</u>
		                <br>
		                <b>Error Description</b>: <u>" + WebUtility.HtmlEncode(R2[0].InnerText) + @"</u>
	                </p>
                </div>";
            }

            #endregion

            // One view return serves all three branches; only ViewBag.DynamicCode differs.
            return View();
        }
    }
}
