/*
 * Takes a posted total amount, registers a sale with the payment service and renders the outcome.
 * Credentials and vendor ID from configuration, plus a fresh transaction code, are saved in
 * session. A form-encoded POST then carries them with an XML payload under ApiSignature=register.
 * The R1 result code in the reply picks the markup placed in ViewBag.DynamicCode. On 0000 the
 * reply's R3 to R5 values are also saved in session so BankiFrameController can fill the iframe.
 * TermURLController later reuses Username, Password, VendorID and TxCode to confirm, so these
 * session values must be written here before either of the other controllers runs.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Text;
using Microsoft.Extensions.Configuration;
using System.Xml;

namespace RegisterConfirmWithoutAuth.Controllers
{
    public class IndexController : Controller
    {
        /// <summary>
        /// Injected by the constructor and read for APIDetails:Username, Password, VendorID and
        /// ServiceURL.
        /// </summary>
        private IConfiguration _configuration;

        /// <summary>
        /// The GET renders the view with no result markup; only the POST overload sets
        /// ViewBag.DynamicCode.
        /// </summary>
        public IActionResult Index()
        {
            return View();
        }

        public IndexController(IConfiguration Configuration)
        {
            //Setup the Appsettings.json API Settings
            _configuration = Configuration;
        }

        [HttpPost]
        public IActionResult Index(string TotalAmount)
        {
            // Set before any branch, so the view receives it whatever result code comes back.
            ViewBag.FormVisible = true;

            //Sample data not to be actually used in your post but used for the example.
            var transactionCurrency = "978";
            var cardType = "ms";

            var cardNumber = "5424320000000819";
            var expiryMonth = "12";
            var expiryYear = "2020";
            var securityCode = "001";

            #region Variables Setup

            //Add variables to the session.
            //Get the info from the configuration to avoid always settings this.
            //Each User Should Have there own Username and Password.
            HttpContext.Session.SetString("Username", _configuration["APIDetails:Username"]);
            // Kept in session rather than only used locally because TermURLController reads them
            // back for the confirm call.
            HttpContext.Session.SetString("Password", _configuration["APIDetails:Password"]);
            HttpContext.Session.SetString("VendorID", _configuration["APIDetails:VendorID"]);

            //Generate a New TxCode By Every New Transaction
            HttpContext.Session.SetString("TxCode", Guid.NewGuid().ToString());

            // A missing TotalAmount is stored as an empty string, so the R3 element below is empty
            // rather than absent.
            HttpContext.Session.SetString("Amount", TotalAmount ?? "");

            #endregion

            #region Construct Sale Object

            // Now that we have the Webrequest object we need to format it to the acquirer example.

            // Create the POST request
            HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(_configuration["APIDetails:ServiceURL"]);

            // POST required values

            string poststr = "username=" + WebUtility.UrlEncode(HttpContext.Session.GetString("Username"));
            // Each field is URL-encoded on its own because the body is form-encoded; the whole XML
            // in Data is encoded as one value.
            poststr += "&password=" + WebUtility.UrlEncode(HttpContext.Session.GetString("Password"));
            // A new GUID is made for each request, separate from the TxCode kept in session for
            // the whole transaction.
            poststr += "&messageId=" + Guid.NewGuid();
            poststr += "&ApiSignature=register";
            // The amount is XML-escaped with SecurityElement.Escape, so an input such as 5<6
            // becomes 5&lt;6 and cannot break the XML. TxCode is a GUID and holds no markup
            // characters.
            poststr += "&Data=" + WebUtility.UrlEncode(@"
            <R>
	            <R1>C</R1>
		        <R2>" + HttpContext.Session.GetString("TxCode") + @"</R2>
		        <R3>" + SecurityElement.Escape(HttpContext.Session.GetString("Amount")) + @"</R3>
		        <R4>0</R4>
		        <R5>eCOMM</R5>
		        <R6>C-Sharp</R6>
		        <R7>SDK - Sale</R7>
		        <R8>1 Sample Business Park</R8>
		        <R9>Sampletown</R9>
		        <R10>Exampleville</R10>
		        <R11>NA</R11>
		        <R12>Samplecounty</R12>
		        <R13>IE</R13>
		        <R14>0790000000000</R14>

		        <R15>" + cardType + @"</R15>
		        <R16>" + cardNumber + @"</R16>
		        <R17>" + expiryMonth + @"</R17>
		        <R18>" + expiryYear + @"</R18>
		        <R19>" + securityCode + @"</R19>

		        <R20>" + transactionCurrency + @"</R20>
		        <R21>0</R21>

		        <R22>eCOMM</R22>
		        <R23>C-Sharp</R23>
		        <R24>SDK - Recurring Billing - Generate RBID</R24>
		        <R25>1 Sample Business Park</R25>
		        <R26>Sampletown</R26>
		        <R27>Exampleville</R27>
		        <R28>NA</R28>
		        <R29>Samplecounty</R29>
		        <R30>IE</R30>
		        <R31>0790000000000</R31>

		        <R32>6941</R32>

		        <R33>MARK</R33>
		        <R35>S</R35>

		        <R36>acquiring@gateway.example</R36>
		        <R37>203.0.113.10</R37>
		        <R38>*/*</R38>
		        <R39>Mozilla/5.0 (Linux; Android 4.4.4; Nexus 5 Build/KTU84P) AppleWebKit/537.36 (KHTML, like Gecko) Version/4.0 Chrome/33.0.0.0 Mobile Safari/537.36</R39>

		        <R42>http://localhost/Notification/</R42>
		        <R45>" + HttpContext.Session.GetString("VendorID") + @"</R45>
            </R>");

            // Method and content type must be set before GetRequestStream is called.
            webRequest.Method = "POST";
            webRequest.ContentType = "application/x-www-form-urlencoded";

            //convert the POST body to a byte arrayav
            byte[] byteArray = Encoding.UTF8.GetBytes(poststr);
            // Get the request stream.
            Stream dataStream = webRequest.GetRequestStream();
            // The whole UTF-8 body is written and the stream closed before GetResponse, which
            // sends the request and waits for the reply.
            dataStream.Write(byteArray, 0, byteArray.Length);
            // Close the Stream object.
            dataStream.Close();

            #endregion

            #region Submit Web Request

            //Retrieve Web Response
            using HttpWebResponse webResponse = (HttpWebResponse)webRequest.GetResponse();
            // The entire reply body is read as one string and parsed as XML; a body that is not
            // well-formed XML makes LoadXml throw.
            string responseString = new StreamReader(webResponse.GetResponseStream()).ReadToEnd();

            XmlDocument xml = new XmlDocument();
            xml.LoadXml(responseString);

            // GetElementsByTagName searches the whole reply, so index 0 is the first R1 or R2
            // anywhere in it. R1 carries the result code and R2 its description.
            XmlNodeList R1 = xml.GetElementsByTagName("R1");
            XmlNodeList R2 = xml.GetElementsByTagName("R2");

            // Codes are compared as exact strings; any code other than 0000, 0008 or 0044 falls to
            // the error branch.
            if (R1[0].InnerText == "0000") // Need to do a 3D Secure call
            {

                XmlNodeList R3 = xml.GetElementsByTagName("R3");
                XmlNodeList R4 = xml.GetElementsByTagName("R4");
                XmlNodeList R5 = xml.GetElementsByTagName("R5");

                // Saved for BankiFrameController, which maps R3, R4 and R5 to ACSURL, PAReq and
                // MD. The session idle timeout set in Startup limits how long they stay available.
                HttpContext.Session.SetString("R3", R3[0].InnerText);
                HttpContext.Session.SetString("R4", R4[0].InnerText);
                HttpContext.Session.SetString("R5", R5[0].InnerText);

                // The iframe loads /BankiFrame/ as a separate request that reads the values just
                // stored. The doubled quotes in the verbatim string produce a plain quote, so the
                // button reloads the current path without its query string.
                ViewBag.DynamicCode = @"
	            <div style='color:black;padding:10px;'>
	                <p style='font-weight: 400;font-size: 20px;'>
		                <u><b>0000 - Card is 3D Secure</b></u>
		                <br>
		                <br>
		                <b>Transaction Code</b>: <u>" + HttpContext.Session.GetString("TxCode") + @"</u>
		                <hr>
		                Please complete the payment below by entering your secure code.
	                </p>
	                <iframe id='BankIframe' src='/BankiFrame/' style='width:500px;height:500px;border-radius:5px;border: 0;background-color: white;'></iframe>
                </div>
                <button onclick='window.location = window.location.href.split(""?"")[0];'>Home</button>";

                return View();
                //End Bank Authorization
            }
            else if (R1[0].InnerText == "0008") // Confirmation Received
            {

                ViewBag.DynamicCode = @"
	            <div style='color:black;padding:10px;'>
	                <p style='font-weight: 400;font-size: 20px;'>
	                    <u><b>0008 - Confirmation Received</b></u>, Confirmation Notification Will Be Sent To The Notification URL
						<hr>
						<br>
	                    <b>Transaction Code</b>: <u>" + HttpContext.Session.GetString("TxCode") + @"</u>
                    </p>
                </div>
                <button onclick='window.location = window.location.href.split(""?"")[0];'>Home</button>";

                return View();
            }
            else if (R1[0].InnerText == "0044") // Transaction Successful
            {
                ViewBag.DynamicCode = @"
	            <div style='color:black;padding:10px;'>
	                <p style='font-weight: 400;font-size: 20px;'>
	                    <u><b>0044 - Successful Transaction</b></u>
	                    <hr>
	                    <br>
	                    <b>Transaction Code</b>: <u>" + HttpContext.Session.GetString("TxCode") + @"</u>
                    </p>
                </div>
                <button onclick='window.location = window.location.href.split(""?"")[0];'>Home</button>";

                return View();
            }
            else // An Error Occurred
            {
                // The R2 description is HTML-encoded before it is put into the markup string.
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
                </div>
                <button onclick='window.location = window.location.href.split(""?"")[0];'>Home</button>";

                return View();
            }

            #endregion
        }
    }
}
