using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace HostedPaymentsPage.Controllers
{
    public class IndexController : Controller
    {
        // Configuration Files Setup
        IConfiguration _configuration;

        // Basic HTTP GET Request Method
        public IActionResult Index()
        {
            return View();
        }

        // Constructor that will pull in the Configuration to be used
        public IndexController(IConfiguration Configuration)
        {
            _configuration = Configuration;
        }

        // HTTP Post Request Method
        [HttpPost]
        public IActionResult Index(string TxCode, string TotalAmount)
        {
            // Set the View's Form to Visible (to allow it to be hidden upon submit)
            ViewBag.FormVisible = true;

            // Set the variables from the configuration, into the user's current Session
            HttpContext.Session.SetString("Username", _configuration["APIDetails:Username"]);
            HttpContext.Session.SetString("Password", _configuration["APIDetails:Password"]);
            HttpContext.Session.SetString("VendorID", _configuration["APIDetails:VendorID"]);

            // Create Service Protocol
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(_configuration["APIDetails:ServiceURL"]); // Remember to keep the .ashx extension

            // Encoding for the PostData
            var encoding = new UTF8Encoding();

            // Create the XML to pass to the gateway
            string PostData = "username=" + WebUtility.UrlEncode(HttpContext.Session.GetString("Username"));
            PostData += "&password=" + WebUtility.UrlEncode(HttpContext.Session.GetString("Password"));
            // A new GUID on each post gives every message a distinct id.
            PostData += "&messageId=" + System.Guid.NewGuid().ToString() + "";

            // Set the ApiSignature value
            PostData += "&ApiSignature=clear";

            // Form values are XML-escaped before going inside R, and the whole document is then
            // URL-encoded as one form field.
            PostData += "&Data=" + WebUtility.UrlEncode(@"<R>
	            <R1>" + SecurityElement.Escape(TxCode) + @"</R1>
	            <R2>" + SecurityElement.Escape(TotalAmount) + @"</R2>
	            <R3>" + HttpContext.Session.GetString("VendorID") + @"</R3>
            </R>");

            // Go through the PostData and UTF8 encoding
            byte[] PreHash = encoding.GetBytes(PostData);

            // Setup the Request Object
            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded";
            // ContentLength counts UTF-8 bytes, not characters, and PreHash holds the same bytes
            // that are written below.
            request.ContentLength = PreHash.Length;

            // Write Data to Request Stream
            byte[] byteArray = Encoding.UTF8.GetBytes(PostData);
            Stream dataStream = request.GetRequestStream();
            dataStream.Write(byteArray, 0, byteArray.Length);
            dataStream.Close();

            // Get Response from Request
            using HttpWebResponse response = (HttpWebResponse)request.GetResponse();
            // GetResponse throws a WebException on an error status, before the try block.
            string responseData = new StreamReader(response.GetResponseStream()).ReadToEnd();

            // Prepare to Receive the XML
            XmlDocument resDecoded = new XmlDocument();
            // LoadXml throws if the body is not well-formed XML, and this is also outside the try
            // block.
            resDecoded.LoadXml(responseData);
            // These calls match elements at any depth, and only the first R1 and R2 are read.
            XmlNodeList TransResult = resDecoded.GetElementsByTagName("R1");
            XmlNodeList ErrorDetails = resDecoded.GetElementsByTagName("R2");

            // If R1 or R2 is missing, reading InnerText throws, and the catch shows the error.
            try
            {
                
                // HREF Response
                if (TransResult[0].InnerText == "0008")
                {
                    // Only the shopper's own values are echoed, HTML-encoded because DynamicCode
                    // is built as markup.
                    ViewBag.DynamicCode = @"
	                    <p><u>0008 Confirmation Received</u></p>
                        <hr>
                        <h3><u>Information</u></h3>
                        <p>
	                        <b>TxCode:</b> " + WebUtility.HtmlEncode(TxCode) + @"
	                        <br>
	                        <b>TotalAmount:</b> " + WebUtility.HtmlEncode(TotalAmount) + @"
                        </p>";
                }
                
                // Successful Response
                else if (TransResult[0].InnerText == "0044")
                {
                    ViewBag.DynamicCode = @"
	                    <p><u>0044 Successful Transaction, Payment Cleared!</u></p>
                        <hr>
                        <h3><u>Information</u></h3>
                        <p>
	                        <b>TxCode:</b> " + WebUtility.HtmlEncode(TxCode) + @"
	                        <br>
	                        <b>TotalAmount:</b> " + WebUtility.HtmlEncode(TotalAmount) + @"
                        </p>";
                }
                
                // Else, it must be an error
                else
                {
                    // Any code other than 0008 or 0044 counts as an error, with R2 as the message.
                    ViewBag.DynamicCode = @"
                    An error occurred. Error: " + WebUtility.HtmlEncode(ErrorDetails[0].InnerText);
                   }
            }
            
            // Fail Error
            catch (Exception e)
            {
                // Capture Error if one is return and do not stop the user (Debugging)
                ViewBag.DynamicCode = @"
                    An error occurred. Error: " + WebUtility.HtmlEncode(e.Message);
            }
            
            // Return to View
            return View();
        }
    }
}
