/*
 * Runs a two-step card sale against a configured payment service URL. A GET renders the form. A
 * POST first stores credentials, vendor ID and a fresh transaction GUID in session. It then sends
 * a "DccQuery" request and, only if that reply's R1 is "0000", sends a "register" request that
 * carries the returned rate token. The register reply's R1 picks the HTML fragment put in
 * ViewBag.DynamicCode, which the same view renders. The session writes must run before both
 * requests, because the register body and the result HTML read those values back.
 */
using System;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using System.Net;
using System.Xml;
using System.IO; // needed for Stream
using System.Security;
using System.Text;

namespace SaleWithDCC.Controllers
{
    public class IndexController : Controller
    {
        /// <summary>
        /// Set once by the constructor; every key read from it sits under the "APIDetails" section.
        /// </summary>
        private IConfiguration _configuration;
        /// <summary>
        /// Initial page load; unlike the POST action, it leaves ViewBag.FormVisible unset.
        /// </summary>
        public IActionResult Index()
        {
            return View();
        }

        /// <summary>
        /// Receives the configuration instance the ASP.NET Core container supplies when it creates
        /// the controller.
        /// </summary>
        public IndexController(IConfiguration Configuration)
        {
            _configuration = Configuration;
        }
        [HttpPost]
        public IActionResult Index(string TotalAmount)
        {
            // Set on every post, whatever the outcome of the two requests.
            ViewBag.FormVisible = true;

            // Fixed card values sent in the register request; PAN is also sent in the rate query.
            const string Currency = "978";
            const string CardType = "ms";
            const string PAN = "5424320000000819";
            const string ExpMonth = "12";
            const string ExpYear = "2020";
            const string CSC = "001";

            HttpContext.Session.SetString("Username", _configuration["APIDetails:Username"]);
            HttpContext.Session.SetString("Password", _configuration["APIDetails:Password"]);
            HttpContext.Session.SetString("VendorID", _configuration["APIDetails:VendorID"]);
            // A new GUID on each post, so every submission registers its own transaction code,
            // which later appears in the result HTML.
            HttpContext.Session.SetString("TxCode", Guid.NewGuid().ToString());

            //driven by api acquiring stage. Staging Area
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(_configuration["APIDetails:ServiceURL"]);

            // assembles the latest DCC Rate
            string dcc_request_postdata = "username=" + WebUtility.UrlEncode(_configuration["APIDetails:Username"]);
            // Each credential is URL-encoded on its own, so an '&' or '=' inside it cannot split
            // the form body into extra fields.
            dcc_request_postdata += "&password=" + WebUtility.UrlEncode(_configuration["APIDetails:Password"]);
            // The per-request message ID is a separate GUID from TxCode.
            dcc_request_postdata += "&messageId=" + Guid.NewGuid().ToString();
            dcc_request_postdata += "&ApiSignature=DccQuery";
            // The XML payload is URL-encoded as one field. TotalAmount is XML-escaped first, so
            // input such as "10&5" arrives as "10&amp;5" and the XML stays well formed.
            dcc_request_postdata += "&Data=" + WebUtility.UrlEncode(@"
            <R>
	            <R1>EUR</R1>
		        <R2>" + HttpContext.Session.GetString("VendorID") + @"</R2>
		        <R3>" + SecurityElement.Escape(TotalAmount) + @"</R3>
		        <R4>" + PAN + @"</R4>
            </R>");

            // PostData
            request.Method = "POST";
            // Matches the key=value&key=value body built above.
            request.ContentType = "application/x-www-form-urlencoded";
            // The stream write uses the UTF-8 byte count, which can exceed the string length for
            // non-ASCII characters.
            byte[] post_request_data_array = Encoding.UTF8.GetBytes(dcc_request_postdata);
            Stream postStream = request.GetRequestStream();
            postStream.Write(post_request_data_array, 0, post_request_data_array.Length);
            // The body must be written and the stream closed before GetResponse sends the request.
            postStream.Close();

            // Get Response
            using HttpWebResponse cresponse = (HttpWebResponse)request.GetResponse();
            // Reads the whole reply into memory as one string for XML parsing.
            string responseContent = new StreamReader(cresponse.GetResponseStream()).ReadToEnd();

            // Read XML into XMlDoc
            XmlDocument doc = new XmlDocument();
            // LoadXml throws XmlException on a reply that is not well-formed XML; nothing here
            // catches it, so the action fails.
            doc.LoadXml(responseContent);

            // GetElementsByTagName searches the whole document, and only the first match is used.
            // If no R1 element exists, r1[0] is null and reading InnerText throws.
            XmlNodeList r1 = doc.GetElementsByTagName("R1");
            XmlNodeList r2 = doc.GetElementsByTagName("R2");

            // Only "0000" lets the flow go on to registration; any other code goes to the error
            // branch at the end.
            if (r1[0].InnerText == "0000")
            {
                // Get Rate Token
                XmlNodeList r3 = doc.GetElementsByTagName("R3");
                // The token from the query reply becomes the DCC/TKN element of the register
                // request, tying the sale to that quoted rate.
                string RateToken = r3[0].InnerText;

                //driven by api acquiring stage. Staging Area
                HttpWebRequest register = (HttpWebRequest)WebRequest.Create(_configuration["APIDetails:ServiceURL"]);

                // Credentials are read back from session here; they hold the same configuration
                // values stored at the start of the action.
                string post_data = "username=" + WebUtility.UrlEncode(HttpContext.Session.GetString("Username"));
                post_data += "&password=" + WebUtility.UrlEncode(HttpContext.Session.GetString("Password"));
                post_data += "&messageId=" + Guid.NewGuid().ToString();
                post_data += "&ApiSignature=register";
                // Uses the same escaping as the query: only TotalAmount is XML-escaped, and TxCode
                // and VendorID come from session.
                post_data += "&Data=" + WebUtility.UrlEncode(@"
                <R>
	                <R1>C</R1>
		            <R2>" + HttpContext.Session.GetString("TxCode") + @"</R2>
		            <R3>" + SecurityElement.Escape(TotalAmount) + @"</R3>
		            <R4>0</R4>
		            <R5>eCOMM</R5>
		            <R6>C-Sharp</R6>
		            <R7>SDK - Sale With DCC</R7>
		            <R8>1 Example Business Park</R8>
		            <R9>Sampletown</R9>
		            <R10>Exampleville</R10>
		            <R11>NA</R11>
		            <R12>Samplecounty</R12>
		            <R13>IE</R13>
		            <R14>0100000000000</R14>

		            <R15>" + CardType + @"</R15>
		            <R16>" + PAN + @"</R16>
		            <R17>" + ExpMonth + @"</R17>
		            <R18>" + ExpYear + @"</R18>
		            <R19>" + CSC + @"</R19>

		            <R20>" + Currency + @"</R20>
		            <R21>0</R21>

		            <R22>eCOMM</R22>
		            <R23>C-Sharp</R23>
		            <R24>SDK - Sale With DCC</R24>
		            <R25>1 Example Business Park</R25>
		            <R26>Sampletown</R26>
		            <R27>Exampleville</R27>
		            <R28>NA</R28>
		            <R29>Samplecounty</R29>
		            <R30>IE</R30>
		            <R31>0100000000000</R31>

		            <R32>6941</R32>

		            <R33>CARDHOLDER</R33>
		            <R35>S</R35>

		            <R36>acquiring@merchant.example</R36>
		            <R37>203.0.113.10</R37>
		            <R38>*/*</R38>
		            <R39>Mozilla/5.0 (Linux; Android 4.4.4; Nexus 5 Build/KTU84P) AppleWebKit/537.36 (KHTML, like Gecko) Version/4.0 Chrome/33.0.0.0 Mobile Safari/537.36</R39>

		            <R42>http://localhost/Notification/</R42>
		            <R45>" + HttpContext.Session.GetString("VendorID") + @"</R45>

                    <DCC><TKN>" + RateToken + @"</TKN></DCC>
                </R>");

                // register transaction
                register.Method = "POST";
                // Same post pattern as the rate query: set the method and type, write the UTF-8
                // bytes, then close the stream before reading.
                register.ContentType = "application/x-www-form-urlencoded";
                byte[] registerrequestdata = Encoding.UTF8.GetBytes(post_data);
                Stream regpostStream = register.GetRequestStream();
                regpostStream.Write(registerrequestdata, 0, registerrequestdata.Length);
                regpostStream.Close();

                // Get Response
                using HttpWebResponse Registerresponse = (HttpWebResponse)register.GetResponse();
                string RegisterresponseContent = new StreamReader(Registerresponse.GetResponseStream()).ReadToEnd();

                XmlDocument reg_doc = new XmlDocument();
                // Parsed the same way as the first reply, with the same null risk if R1 or R2 is
                // absent.
                reg_doc.LoadXml(RegisterresponseContent);

                XmlNodeList reg_r1 = reg_doc.GetElementsByTagName("R1");
                XmlNodeList reg_r2 = reg_doc.GetElementsByTagName("R2");

                // Four outcomes are handled: "0000", "0008", "0044", and any other code treated as
                // an error.
                if (reg_r1[0].InnerText == "0000")
                {

                    XmlNodeList reg_r3 = reg_doc.GetElementsByTagName("R3");
                    XmlNodeList reg_r4 = reg_doc.GetElementsByTagName("R4");
                    XmlNodeList reg_r5 = reg_doc.GetElementsByTagName("R5");

                    // R3 to R5 of the register reply are kept in session so that later requests in
                    // this session can read them.
                    HttpContext.Session.SetString("R3", reg_r3[0].InnerText);
                    HttpContext.Session.SetString("R4", reg_r4[0].InnerText);
                    HttpContext.Session.SetString("R5", reg_r5[0].InnerText);

                    // The view renders this markup as HTML. The Home button reloads the page with
                    // its query string removed by splitting the URL on "?".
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

                }
                else if (reg_r1[0].InnerText == "0008")
                {
                    // Shows only the transaction code; no iframe is added in this case.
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
                }
                else if (reg_r1[0].InnerText == "0044")
                {
                    // Shows only the transaction code, as the 0008 branch does, with a different
                    // heading.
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
                }
                else
                {
                    // Shows the register reply's R1 as the error code. R2 is HTML-encoded so that
                    // markup in the description shows as text.
                    ViewBag.DynamicCode = @"
                    <div style='color:black;padding:10px;'>
	                    <p style='font-weight: 400;font-size: 20px;'>
		                    <u><b>An Error Occurred!</b></u>
		                    <hr>
		                    <br>
		                    <b>Error Code</b>: <u>" + reg_r1[0].InnerText + @"</u>
		                    <br>
		                    <b>Error Description</b>: <u>" + WebUtility.HtmlEncode(reg_r2[0].InnerText) + @"</u>
	                    </p>
                    </div>
                    <button onclick='window.location = window.location.href.split(""?"")[0];'>Home</button>";
                }
            }
            else
            {
                // Reached when the rate query fails, so no register request is sent; the query
                // reply's R1 and R2 are shown instead.
                ViewBag.DynamicCode = @"
                <div style='color:black;padding:10px;'>
	                <p style='font-weight: 400;font-size: 20px;'>
		                <u><b>An Error Occurred!</b></u>
		                <hr>
		                <br>
		                <b>Error Code</b>: <u>" + r1[0].InnerText + @"</u>
		                <br>
		                <b>Error Description</b>: <u>" + WebUtility.HtmlEncode(r2[0].InnerText) + @"</u>
	                </p>
                </div>
                <button onclick='window.location = window.location.href.split(""?"")[0];'>Home</button>";
            }

            // Every outcome returns the same view, which differs only by the fragment placed in
            // ViewBag.DynamicCode.
            return View();
        }
    }
}
