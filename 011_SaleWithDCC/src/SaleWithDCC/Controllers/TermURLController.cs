/*
 * Handles a posted PaRes by sending a confirm call to the configured service URL, using a
 * username, password, vendor ID and transaction code read from the session. It parses the XML
 * reply and picks an HTML block for the view by the R1 code: 0008, 0044, or anything else as an
 * error. Any session key that is absent reads as null. The call is synchronous, so the request
 * thread waits until the service answers.
 */
using System.IO;
using System.Net;
using System.Text;
using System.Xml;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;

namespace SaleWithDCC.Controllers
{
    public class TermURLController : Controller
    {
        /// <summary>
        /// Supplies APIDetails:ServiceURL, the endpoint for the confirm call.
        /// </summary>
        private IConfiguration _configuration;

        public TermURLController(IConfiguration Configuration)
        {
            _configuration = Configuration;
        }

        /// <summary>
        /// Only POST requests reach this action, and PaRes is filled by model binding from the
        /// request.
        /// </summary>
        [HttpPost]
        public IActionResult index(string PaRes)
        {
            string username = HttpContext.Session.GetString("Username");
            string password = HttpContext.Session.GetString("Password");
            string vendorId = HttpContext.Session.GetString("VendorID");
            string txcode = HttpContext.Session.GetString("TxCode");

            HttpWebRequest httpwebrequest = (HttpWebRequest)WebRequest.Create(_configuration["APIDetails:ServiceURL"]);

            /*
             * Creating Request Body
             */

            string requestbody = "username=" + WebUtility.UrlEncode(username);
            requestbody = requestbody + "&password=" + WebUtility.UrlEncode(password);
            // A new GUID on each call gives every request its own messageId.
            requestbody = requestbody + "&messageId=" + System.Guid.NewGuid().ToString();

            requestbody += "&ApiSignature=confirm";

            // Each value is XML-escaped inside R1 to R3, then the whole block, whitespace
            // included, is URL-encoded as one Data field, so an & in PaRes becomes &amp; and then
            // %26amp%3B in the body.
            requestbody = requestbody + "&Data=" + System.Net.WebUtility.UrlEncode(@"
            <R>
                <R1>" + System.Security.SecurityElement.Escape(PaRes) + @"</R1>
                <R2>" + System.Security.SecurityElement.Escape(txcode) + @"</R2>
                <R3>" + System.Security.SecurityElement.Escape(vendorId) + @"</R3>
            </R>");

            httpwebrequest.Method = "POST";
            httpwebrequest.ContentType = "application/x-www-form-urlencoded";

            byte[] byteData = UTF8Encoding.UTF8.GetBytes(requestbody);

            Stream postStream = httpwebrequest.GetRequestStream();

            postStream.Write(byteData, 0, byteData.Length);
            // Closing the stream completes the body before GetResponse sends the request.
            postStream.Close();


            /*
             *  Geting response
             */

            using HttpWebResponse response = (HttpWebResponse)httpwebrequest.GetResponse();
            // The whole reply is read as one string, which must be XML carrying R1 and R2.
            string xmlRes = new StreamReader(response.GetResponseStream()).ReadToEnd();

            XmlDocument XmlResObj = new XmlDocument();
            // A null resolver keeps the parser from fetching external DTDs or entities named in
            // the reply.
            XmlResObj.XmlResolver = null;
            XmlResObj.LoadXml(xmlRes);

            // GetElementsByTagName searches the entire document, so the first R1 and R2 anywhere
            // in the reply are taken.
            XmlNodeList RTCodeList = XmlResObj.GetElementsByTagName("R1");
            XmlNodeList RTextList = XmlResObj.GetElementsByTagName("R2");

            /*
             *  if response was successful the process of registering 
             *  dcc tx and confirm the registered tx's with acquirer bank is over
             *  r1 must be 0008
             */

            if (RTCodeList[0].InnerText == "0008")
            {
                ViewBag.DynamicCode = @"
	            <div style='color:black;padding:10px;'>
	                <p style='font-weight: 400;font-size: 20px;'>
	                    <u><b>0008 - Confirmation Received</b></u>, Confirmation Notification Will Be Sent To The Notification URL
                    </p>
                </div>";
            }

            /*
             * If the projection of the transaction is successful the process of authorization 
             * that will get their confirmations together at the end of the day over the vendor 
             * settlement process is yet to come so Response Code 0044 is shown here in view
             */

            else if (RTCodeList[0].InnerText == "0044")
            {
                ViewBag.DynamicCode = @"
	            <div style='color:black;padding:10px;'>
	                <p style='font-weight: 400;font-size: 20px;'>
	                    <u><b>0044 - Successful Transaction</b></u>
                    </p>
                </div>";
            }

            /*
            * In other cases error will be shown up to the user
            */
            else
            {
                // For any other code, R2 is HTML-encoded before it is shown, so a text of a<b
                // appears as a&lt;b.
                ViewBag.DynamicCode = @"
                <div style='color:black;padding:10px;'>
	                <p style='font-weight: 400;font-size: 20px;'>
		                <u><b>An Error Occurred!</b></u>
		                <hr>
		                <br>
		                <b>Error Code</b>: <u>" + RTCodeList[0].InnerText + @"</u>
		                <br>
		                <b>Error Description</b>: <u>" + WebUtility.HtmlEncode(RTextList[0].InnerText) + @"</u>
	                </p>
                </div>";
            }

            // The view shows whichever HTML block was placed in ViewBag.DynamicCode above.
            return View();
        }
    }
}
