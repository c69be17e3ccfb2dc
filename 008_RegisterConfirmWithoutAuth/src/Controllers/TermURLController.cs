/*
 * Runs the second step of the payment. It accepts the POST that carries PaRes to the TermURL sent
 * in the register request. It then posts a confirm request to the same ServiceURL, using the
 * credentials, TxCode and VendorID that IndexController saved in session. Unlike IndexController,
 * it wraps the whole exchange in one try block, so network, XML and missing-node errors all end in
 * the same error message.
 */
using System;
using System.IO;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.Extensions.Configuration;
using System.Xml.XPath;
using System.Xml;
using System.Net;
using System.Text;
using System.Net.Http;
using System.Web;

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
		/// Only POST reaches this action. PaRes is bound by name from the form, and it is null when
		/// the field is absent.
		/// </summary>
		[HttpPost]
        public IActionResult index(String PaRes)
        {
            // All of these are null if the session has expired or IndexController never ran. The
            // request then goes out with empty values.
            String username = HttpContext.Session.GetString("Username");
            String password = HttpContext.Session.GetString("Password");
            String vendorId = HttpContext.Session.GetString("VendorID");

            String txcode = HttpContext.Session.GetString("TxCode");
            String amount = HttpContext.Session.GetString("Amount");

            try
            {
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12; // Stronger secure connection is required to connect to gateway.
                HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(_configuration["APIDetails:ServiceURL"]);
                UTF8Encoding encoding = new UTF8Encoding();
                string requestString = "username=" + WebUtility.UrlEncode(username);
                requestString = requestString + "&password=" + WebUtility.UrlEncode(password);
                requestString = requestString + "&messageId=" + Guid.NewGuid().ToString();
                requestString = requestString + "&ApiSignature=confirm";

                // SecurityElement.Escape replaces <, >, &, " and ' with entities, so PaRes cannot
                // break the XML. The whole Data string is then URL-encoded for the form body.
                requestString = requestString + "&Data=" + WebUtility.UrlEncode("<R>" +
                "<R1>" + System.Security.SecurityElement.Escape(PaRes) + "</R1>" +
                "<R2>" + txcode + "</R2>" +
                "<R3>" + vendorId + "</R3>" +
                " </R>");

                byte[] bytes = encoding.GetBytes(requestString);
                webRequest.Method = "POST";
                webRequest.ContentType = "application/x-www-form-urlencoded";
                webRequest.ContentLength = bytes.Length;
                byte[] data = System.Text.Encoding.UTF8.GetBytes(requestString);
                Stream requestStream = webRequest.GetRequestStream();
                requestStream.Write(data, 0, data.Length);
                requestStream.Close();

                using HttpWebResponse webResponse = (HttpWebResponse)webRequest.GetResponse();
                
                string responseString = new StreamReader(webResponse.GetResponseStream()).ReadToEnd();
                
                XmlDocument responseXml = new XmlDocument();
                responseXml.LoadXml(responseString);

                XmlNodeList nodes1 = responseXml.GetElementsByTagName("R1");
                XmlNodeList nodes2 = responseXml.GetElementsByTagName("R2");
                // Every branch below overwrites this value. Its only effect is to throw when PaRes
                // is null, which the catch then reports.
                ViewBag.DynamicCode = PaRes.ToString();

                // Both 0008 and 0044 produce the same summary. Only the heading line differs.
                if (nodes1[0].InnerText == "0008")
                {
                    ViewBag.DynamicCode = "\r\n" +
                    "\t                    <p><u>0008 Confirmation Received</u></p>\r\n" +
                    "                        <hr>\r\n" +
                    "                        <h3><u>Information</u></h3>\r\n" +
                    "                        <p>\r\n" +
					"\t                        <b>TxCode:</b> " + txcode + 
					"\r\n\t                        <br>\r\n" +
					"\t                        <b>TotalAmount:</b> " + amount + 
                    "\r\n                        </p>";
                }
                else if (nodes1[0].InnerText == "0044")
                {
                    ViewBag.DynamicCode = "\r\n" +
                    "\t                    <p><u>0044 Successful Transaction!</u></p>\r\n" +
                    "                        <hr>\r\n" +
                    "                        <h3><u>Information</u></h3>\r\n" +
                    "                        <p>\r\n" +
					"\t                        <b>TxCode:</b> " + txcode + 
					"\r\n\t                        <br>\r\n" +
					"\t                        <b>TotalAmount:</b> " + amount + 
                    "\r\n                        </p>";
                }
                else
                {
                    // For any other code, nodes2[0] is null if no R2 exists, which throws into the
                    // catch.
                    ViewBag.DynamicCode = "\r\n" +
                    "                    An error occurred. Error: " + WebUtility.HtmlEncode(nodes2[0].InnerText);
                }
            }
            catch(Exception e)
            {
                ViewBag.DynamicCode = "\r\n" +
                "                    An error occurred. Error: " + WebUtility.HtmlEncode(e.Message);
            }
            
            return View();
        }
    }
}
