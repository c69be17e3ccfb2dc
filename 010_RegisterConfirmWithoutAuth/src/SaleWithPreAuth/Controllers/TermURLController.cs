/*
 * Handles a form post carrying PaRes, sends a confirm call to the configured service and shows the
 * outcome. The credentials, vendor id and TxCode come from session state and PaRes comes from the
 * post. They are packed into an XML fragment inside a url-encoded form body. The service's XML
 * reply is parsed for R1 and R2, and R1 decides which HTML snippet goes into ViewBag.DynamicCode
 * for the view.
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

namespace SaleWithPreAuth.Controllers
{
    public class TermURLController : Controller
    {
        /// <summary>
        /// Supplies APIDetails:ServiceURL, which is read again on every post.
        /// </summary>
        private IConfiguration _configuration;

        public TermURLController(IConfiguration Configuration)
        {
            _configuration = Configuration;
        }

        [HttpPost]
        public IActionResult index(string PaRes)
        {
            // All four values must already be in this session, because GetString returns null for
            // a missing key.
            string username = HttpContext.Session.GetString("Username");
            string password = HttpContext.Session.GetString("Password");
            string vendorId = HttpContext.Session.GetString("VendorID");
            string txcode = HttpContext.Session.GetString("TxCode");

            HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(
                _configuration["APIDetails:ServiceURL"]
            );

            // Each field is url-encoded on its own, so characters such as & or = in a value cannot
            // split the form body.
            string POST_DATA = "username=" + WebUtility.UrlEncode(username);
            POST_DATA += "&password=" + WebUtility.UrlEncode(password);
            // A new GUID on each call gives every request its own messageId.
            POST_DATA += "&messageId=" + Guid.NewGuid().ToString();
            POST_DATA += "&ApiSignature=confirm";
            // PaRes is XML-escaped first so that characters such as < or & stay as text inside R1;
            // the finished XML is then url-encoded as one Data value.
            POST_DATA += "&Data=" + 
                        WebUtility.UrlEncode(
                            "\r\n            <R>\r\n" +
                            "                <R1>" + SecurityElement.Escape(PaRes) + "</R1>\r\n" +
                            "                <R2>" + txcode + "</R2>\r\n" +
                            "                <R3>" + vendorId + "</R3>\r\n" +
                            "            </R>"
                        );

            httpWebRequest.Method = "POST";
            httpWebRequest.ContentType = "application/x-www-form-urlencoded";

            byte[] data = Encoding.UTF8.GetBytes(POST_DATA);

            // The body must be fully written and its stream closed before GetResponse is called to
            // read the reply.
            Stream requestStream = httpWebRequest.GetRequestStream();
            requestStream.Write(data, 0, data.Length);
            requestStream.Close();

            using HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
           
            string responseString = new StreamReader(httpWebResponse.GetResponseStream()).ReadToEnd();

            XmlDocument xmldoc = new XmlDocument();
            // With no resolver set, the parser fetches no external DTDs or entities that the reply
            // refers to.
            xmldoc.XmlResolver = null;
            xmldoc.LoadXml(responseString);

            // These tag lookups search the whole reply, and only the first R1 and the first R2 are
            // used below.
            XmlNodeList responseCode = xmldoc.GetElementsByTagName("R1");
            XmlNodeList responseDescription = xmldoc.GetElementsByTagName("R2");

            // Codes 0008 and 0044 get fixed messages; any other code falls to the error branch,
            // which shows the code and the HTML-encoded R2 text.
            if (responseCode[0].InnerText == "0008")
            {
                ViewBag.DynamicCode = "\r\n" +
	            "\t            <div style='color:black;padding:10px;'>\r\n" +
	            "\t                <p style='font-weight: 400;font-size: 20px;'>\r\n" +
	            "\t                    <u><b>0008 - Confirmation Received</b></u>, Confirmation Notification Will Be Sent To The Notification URL\r\n" +
                "                    </p>\r\n" +
                "                </div>";
            }
            else if (responseCode[0].InnerText == "0044")
            {
                ViewBag.DynamicCode = "\r\n" +
	            "\t            <div style='color:black;padding:10px;'>\r\n" +
	            "\t                <p style='font-weight: 400;font-size: 20px;'>\r\n" +
	            "\t                    <u><b>0044 - Successful Transaction</b></u>, Pre-Auth Successful\r\n" +
                "                    </p>\r\n" +
                "                </div>";
            }
            else
            {
                ViewBag.DynamicCode = "\r\n" +
                "                <div style='color:black;padding:10px;'>\r\n" +
	            "\t                <p style='font-weight: 400;font-size: 20px;'>\r\n" +
		        "\t\t                <u><b>An Error Occurred!</b></u>\r\n" +
		        "\t\t                <hr>\r\n" +
		        "\t\t                <br>\r\n" +
		        "\t\t                <b>Error Code</b>: <u>" + responseCode[0].InnerText +"</u>\r\n" +
		        "\t\t                <br>\r\n" +
		        "\t\t                <b>Error Description</b>: <u>" + WebUtility.HtmlEncode(responseDescription[0].InnerText) +"</u>\r\n" +
	            "\t                </p>\r\n" +
                "                </div>";
            }
            return View();
        }
    }
}
