/*
 * Receives the POST sent to the termUrl after authentication in the bank iframe and sends the
 * confirm request. index reads the credentials, vendor ID, transaction code and amount that
 * IndexController.Index stored in the session. It wraps the posted PaRes with the transaction code
 * and vendor ID in the confirm XML and posts it to the same service URL. The R1 code in the reply
 * selects a success message with the recurring ID for "0008" or "0044"; any other code shows the
 * HTML-encoded R2 message.
 */
using System;
using System.IO;
using System.Net;
using System.Security;
using System.Text;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using System.Xml;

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
        /// Only POST is accepted; the PaRes argument is bound from the posted form field of that
        /// name.
        /// </summary>
        [HttpPost]
        public IActionResult index(string PaRes)
        {
            //Session variables of this user are required by the confirm request.
            string username = HttpContext.Session.GetString("Username");
            string password = HttpContext.Session.GetString("Password");
            string vendorId = HttpContext.Session.GetString("VendorID");
            string txcode = HttpContext.Session.GetString("TxCode");
            string amount = HttpContext.Session.GetString("Amount");

            HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(_configuration["APIDetails:ServiceURL"]);

            //Setup API Request
            string requestContent = "username=" + WebUtility.UrlEncode(username);
            requestContent += "&password=" + WebUtility.UrlEncode(password);
            // A new messageId for the confirm call, distinct from the one used for register.
            requestContent += "&messageId=" + System.Guid.NewGuid().ToString();
            requestContent += "&ApiSignature=confirm";
            requestContent += "&Data=" + WebUtility.UrlEncode("" +
            "\r\n            <R>" +
                //PaRes required for authentication
            "\r\n                <R1>" + SecurityElement.Escape(PaRes) + "</R1>" +
            "\r\n                <R2>" + txcode + "</R2>" +
            "\r\n                <R3>" + vendorId + "</R3>" +
            "\r\n            </R>");

            httpWebRequest.Method = "POST";
            httpWebRequest.ContentType = "application/x-www-form-urlencoded";
            var data = Encoding.UTF8.GetBytes(requestContent);
            // The stream is closed before GetResponse so the body is complete when the request is
            // sent.
            var streamWriter = httpWebRequest.GetRequestStream();
            streamWriter.Write(data, 0, data.Length);
            streamWriter.Close();
            using HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
            using var streamReader = new StreamReader(httpWebResponse.GetResponseStream());
            string httpResponse = streamReader.ReadToEnd();

            //Load our response into an XML document
            XmlDocument responseDoc = new XmlDocument();
            // External entities and DTDs in the reply are not resolved.
            responseDoc.XmlResolver = null;
            responseDoc.LoadXml(httpResponse);

            //Fetch the result code to check if our confirm was a success
            XmlNodeList responseCode = responseDoc.GetElementsByTagName("R1");
            XmlNodeList responseMsg = responseDoc.GetElementsByTagName("R2");
            XmlNodeList recurringID = responseDoc.GetElementsByTagName("RBID");

            // The 0008 and 0044 branches build the same HTML as IndexController, but from the
            // local session copies of the transaction code and amount.
            if (responseCode[0].InnerText == "0008") // 0008 response code, Confirmation received
            {
                ViewBag.DynamicCode = "" +
                "\r\n\t                <p><u>0008 Confirmation Received & Recurring Added Successfully</u></p>" +
                "\r\n                    <hr>" +
                "\r\n                    <h3><u>Information</u></h3>" +
                "\r\n                    <p>" +
                "\r\n                        <b>Recurring ID:</b> " + recurringID[0].InnerText + "" +
                "\r\n                        <br>" +
                "\r\n\t                    <b>TxCode:</b> " + txcode + "" +
                "\r\n\t                    <br>" +
                "\r\n\t                    <b>TotalAmount:</b> " + amount + "" +
                "\r\n                    </p>";
            }
            else if (responseCode[0].InnerText == "0044") // 0044 response code, Successful transaction
            {
                ViewBag.DynamicCode = "" +
                "\r\n\t                <p><u>0044 Successful Transaction & Recurring Added Successfully!</u></p>" +
                "\r\n                    <hr>" +
                "\r\n                    <h3><u>Information</u></h3>" +
                "\r\n                    <p>" +
                "\r\n                        <b>Recurring ID:</b> " + recurringID[0].InnerText + "" +
                "\r\n                        <br>" +
                "\r\n\t                    <b>TxCode:</b> " + txcode + "" +
                "\r\n\t                    <br>" +
                "\r\n\t                    <b>TotalAmount:</b> " + amount + "" +
                "\r\n                    </p>";
            }
            else //Return Dynamic code to return our ERROR MESSAGE
            {
                //Else an error was received
                ViewBag.DynamicCode = "" +
                "\r\n                <p><u>An error occurred.</u> Error: " + WebUtility.HtmlEncode(responseMsg[0].InnerText) + "</p>";
            }

            // The view renders whatever DynamicCode was set in the branch taken.
            return View();
        } 
    }
}
