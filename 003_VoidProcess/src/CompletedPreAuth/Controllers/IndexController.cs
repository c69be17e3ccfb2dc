/*
 * Shows the form on GET. On POST it sends a transaction code and amount to a remote service and
 * shows the result. The POST copies API credentials and a vendor ID from configuration into
 * session and builds a URL-encoded form body around an XML Data element. It posts that body
 * synchronously to the configured service URL and parses the XML reply. The reply's R1 code
 * selects an HTML fragment, stored in ViewBag.DynamicCode for the same Index view.
 */
using System;
using Microsoft.AspNetCore.Mvc;
using System.Net;
using System.Text;
using System.IO;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using System.Xml;

namespace CompletedPreAuth.Controllers
{
    public class IndexController : Controller
    {
        /// <summary>
        /// Injected configuration, read on every POST for the APIDetails:Username, Password,
        /// VendorID and ServiceURL keys.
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
        public IActionResult Index(string TotalAmount, string TxCode)
        {
            // Passed to the view alongside DynamicCode, so the re-rendered page knows a submission
            // occurred.
            ViewBag.FormVisible = true;

            // The form body below reads these three values back from session within the same
            // request, so their content comes straight from configuration.
            HttpContext.Session.SetString("Username", _configuration["APIDetails:Username"]);
            HttpContext.Session.SetString("Password", _configuration["APIDetails:Password"]);
            HttpContext.Session.SetString("VendorID", _configuration["APIDetails:VendorID"]);

            var request =(HttpWebRequest)WebRequest.Create(_configuration["APIDetails:ServiceURL"]);

            string postData = "username=" + WebUtility.UrlEncode(HttpContext.Session.GetString("Username"));
            postData 		+= "&password=" + WebUtility.UrlEncode(HttpContext.Session.GetString("Password"));
            // A new GUID per request, so no two submissions share a message id.
            postData		+= "&messageId=" + Guid.NewGuid().ToString();
            postData 		+= "&ApiSignature=clear";
            // Each user value is HTML-encoded so markup cannot alter the XML, then the whole XML
            // is URL-encoded as one form field: TxCode "A&B" becomes "A&amp;B", then
            // "A%26amp%3BB".
            postData 		+= "&Data=" + WebUtility.UrlEncode(@"
            <R>
	            <R1>" + WebUtility.HtmlEncode(TxCode) + @"</R1>
	            <R2>" + WebUtility.HtmlEncode(TotalAmount) + @"</R2>
	            <R3>" + HttpContext.Session.GetString("VendorID") + @"</R3>
            </R>");
			
            // Method and content type must be set before GetRequestStream, because HttpWebRequest
            // refuses header changes once the body stream is open.
            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded";
            var data = Encoding.UTF8.GetBytes(postData);
            var stream = request.GetRequestStream();
            stream.Write(data, 0, data.Length);
            stream.Close();
            
            // Blocks until the reply arrives; for an HTTP error status GetResponse throws
            // WebException rather than returning.
            using var response = (HttpWebResponse)request.GetResponse();
            var responseString = new StreamReader(response.GetResponseStream()).ReadToEnd();

            //Gets response from web server input xml string to XmlDocument.
            XmlDocument xmldoc = new XmlDocument();
            // With no resolver, LoadXml fetches no external DTDs or entities named in the reply.
            xmldoc.XmlResolver = null;
            xmldoc.LoadXml(responseString);

            //Get XmlNodeList from XmlDocument using the key param.
            XmlNodeList responseList = xmldoc.GetElementsByTagName("R1");
            // R2 is only read when R1 is neither 0023 nor 0044. If the reply has no R1 or R2
            // element, [0] yields null and InnerText throws.
            XmlNodeList messageList = xmldoc.GetElementsByTagName("R2");
			
			//Checks the response code
            if (responseList[0].InnerText == "0023")
            {
            	// Each branch's Home button reloads the current path with its query string
            	// removed.
            	ViewBag.DynamicCode = @"
	            <div style='color:black;padding:10px;'>
	                <p style='font-weight: 400;font-size: 20px;'>
		                <u><b>0023 - Clear Received</b></u>, Confirmation Notification Will Be Sent To The Notification URL
	                </p>
                </div>
                <button onclick='window.location = window.location.href.split(""?"")[0];'>Home</button>";
			}
            else if (responseList[0].InnerText == "0044")
            {
                ViewBag.DynamicCode = @"
	            <div style='color:black;padding:10px;'>
	                <p style='font-weight: 400;font-size: 20px;'>
		                <u><b>0044 - Successful</b></u>, Pre-Auth Completed!
	                </p>
                </div>
                <button onclick='window.location = window.location.href.split(""?"")[0];'>Home</button>";
			}
			else
			{
				// Codes and descriptions from the reply are HTML-encoded so they display as text
				// inside the fragment.
				ViewBag.DynamicCode = @"
                <div style='color:black;padding:10px;'>
	                <p style='font-weight: 400;font-size: 20px;'>
		                <u><b>An Error Occurred!</b></u>
		                <hr>
		                <br>
		                <b>Error Code</b>: <u>" + WebUtility.HtmlEncode(responseList[0].InnerText) + @"</u>
		                <br>
		                <b>Error Description</b>: <u>" + WebUtility.HtmlEncode(messageList[0].InnerText) + @"</u>
	                </p>
                </div>
                <button onclick='window.location = window.location.href.split(""?"")[0];'>Home</button>";
			}
            
			// Re-renders the Index view, now carrying FormVisible and DynamicCode.
			return View();
                	    
        }
    }
}
