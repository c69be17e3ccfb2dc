using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System.IO;
using System.Xml;
using System.Net;
using System.Text;
using Microsoft.Extensions.Configuration;

namespace RegisterConfirmWithoutAuth.Controllers
{
    public class IndexController : Controller
    {
        /// <summary>
        /// Only read for the APIDetails keys; any missing key passes null into the session.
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
        public IActionResult Index(string TotalAmount)
        {
            //INFO: Hide Form & Instructions
            ViewBag.FormVisible = true;

            //INFO: Notification URL (Server-To-Server)
            var NotificationURL = "http://localhost/Notification-Handler/";

            //INFO: Transaction Details
            var TransactionCurrency = "978"; //INFO: ISO - 978 = €, 826 = £, 840 = $
            // The card values below are fixed test data sent on every request; only the amount
            // comes from the form.
            var CardType = "ms"; //INFO: mc or ms
            var CardNumber = "5424320000000819";
            var Expiry_Date_Month = "12";
            var Expiry_Date_Year = "2020";
            var Security_Code = "001";

            //INFO: Struct Session Variable With Auth Credentials
            //INFO: Be sure to load all credentials into HttpContext.Session to be accessible further down the chain.
            //      i.e. URL Generation, Status Querying, Redirection Handling.
            HttpContext.Session.SetString("Username", _configuration["APIDetails:Username"]);
            HttpContext.Session.SetString("Password", _configuration["APIDetails:Password"]);
            HttpContext.Session.SetString("VendorID", _configuration["APIDetails:VendorID"]);
            // TxCode is a fresh GUID per post and overwrites any earlier value, so the session
            // only ever holds the code of the latest attempt; the page prints it in every branch.
            HttpContext.Session.SetString("TxCode", System.Guid.NewGuid().ToString());
            // The amount is stored exactly as posted, with no parsing or range check; a null or
            // empty amount goes to the gateway as an empty one.
            HttpContext.Session.SetString("Amount", TotalAmount ?? "");

            //INFO: Create Web Request
            var Request = (HttpWebRequest)WebRequest.Create(_configuration["APIDetails:ServiceURL"]);

            //INFO: Create API Request - URL Encoded
            var RequestData = "username=" + WebUtility.UrlEncode(HttpContext.Session.GetString("Username"));
            RequestData += "&password=" + WebUtility.UrlEncode(HttpContext.Session.GetString("Password"));
            // A fresh GUID is sent on every post, so resubmitting the form yields a new message id
            // rather than a repeat of the last one.
            RequestData += "&messageId=" + System.Guid.NewGuid().ToString(); //INFO: Can Use Transaction Code (If Static, Duplicates Which Effects All Further Transactions)
            RequestData += "&ApiSignature=register";
            // Form fields are URL-encoded, but the XML itself is built by concatenation, so only
            // the amount goes through SecurityElement.Escape; any other value holding '<' or '&'
            // would break the XML the gateway parses.
            RequestData += "&Data=" + WebUtility.UrlEncode(@"
            <R>
	            <R1>C</R1>
		        <R2>" + HttpContext.Session.GetString("TxCode") + @"</R2>
		        <R3>" + System.Security.SecurityElement.Escape(HttpContext.Session.GetString("Amount")) + @"</R3>
		        <R4>0</R4>
		        <R5>eCOMM</R5>
		        <R6>C-Sharp</R6>
		        <R7>SDK - Recurring Billing - Generate RBID</R7>
		        <R8>1 Example Business Park</R8>
		        <R9>Exampletown</R9>
		        <R10>Sampleton</R10>
		        <R11>NA</R11>
		        <R12>Samplecounty</R12>
		        <R13>IE</R13>
		        <R14>0700000000000</R14>

		        <R15>" + CardType + @"</R15>
		        <R16>" + CardNumber + @"</R16>
		        <R17>" + Expiry_Date_Month + @"</R17>
		        <R18>" + Expiry_Date_Year + @"</R18>
		        <R19>" + Security_Code + @"</R19>

		        <R20>" + TransactionCurrency + @"</R20>
		        <R21>0</R21>

		        <R22>eCOMM</R22>
		        <R23>C-Sharp</R23>
		        <R24>SDK - Recurring Billing - Generate RBID</R24>
		        <R25>1 Example Business Park</R25>
		        <R26>Exampletown</R26>
		        <R27>Sampleton</R27>
		        <R28>NA</R28>
		        <R29>Samplecounty</R29>
		        <R30>IE</R30>
		        <R31>0700000000000</R31>

		        <R32>6941</R32>

		        <R33>JANE</R33>
		        <R35>S</R35>

		        <R36>payments@merchant.example</R36>
		        <R37>203.0.113.10</R37>
		        <R38>*/*</R38>
		        <R39>Mozilla/5.0 (Linux; Android 4.4.4; Nexus 5 Build/KTU84P) AppleWebKit/537.36 (KHTML, like Gecko) Version/4.0 Chrome/33.0.0.0 Mobile Safari/537.36</R39>

		        <R42>" + NotificationURL + @"</R42>
		        <R45>" + HttpContext.Session.GetString("VendorID") + "</R45>" + @"

                <RB>
		            <T>M</T>
		            <A></A>
		        </RB>
            </R>");

            //INFO: Build Properties With Additional Statics
            Request.Method = "POST";
            Request.ContentType = "application/x-www-form-urlencoded";
            // The body is encoded as UTF-8, and the declared content type names no charset.
            byte[] ByteArray = Encoding.UTF8.GetBytes(RequestData);
            Stream DataStream = Request.GetRequestStream();
            DataStream.Write(ByteArray, 0, ByteArray.Length);
            DataStream.Close();

            //INFO: Get Response
            using HttpWebResponse Response = (HttpWebResponse)Request.GetResponse();
            using StreamReader sr = new StreamReader(Response.GetResponseStream());
            var ResponseDataRaw = sr.ReadToEnd();

            //INFO: Load Response Data Into Struct
            XmlDocument ResponseData = new XmlDocument();
            ResponseData.LoadXml(ResponseDataRaw);

            // GetElementsByTagName searches the whole document, so the first R1 or R2 at any depth
            // is the one taken.
            XmlNodeList r1 = ResponseData.GetElementsByTagName("R1");
            XmlNodeList r2 = ResponseData.GetElementsByTagName("R2");

            // r1[0] and r2[0] are read without a count check, so a response lacking R1 or R2
            // throws an index exception, and LoadXml throws first if the body is not XML at all.
            if (r1[0].InnerText == "0000") //INFO: Card Is 3DSecure Verified
            {
                //INFO: Transaction Details
                XmlNodeList r3 = ResponseData.GetElementsByTagName("R3");
                XmlNodeList r4 = ResponseData.GetElementsByTagName("R4");
                XmlNodeList r5 = ResponseData.GetElementsByTagName("R5");

                //INFO: Create Additional Variables For Payment Redirection Details
                //      Queries Can Be A Major Source Of Insecurity
                //      Store These In The HttpContext.Session For Future Reference
                HttpContext.Session.SetString("R3", r3[0].InnerText);
                HttpContext.Session.SetString("R4", r4[0].InnerText);
                HttpContext.Session.SetString("R5", r5[0].InnerText);

                // Only this branch embeds the BankIframe; the other branches just show a result
                // and a Home link.
                ViewBag.DynamicCode = @"
	            <div style='color:black;padding:10px;'>" +
                        "<p style='font-weight: 400;font-size: 20px;'>" +
                            "<u><b>0000 - Card is 3D Secure</b></u>" +
                            "<br><br>" +
                            "<b>Transaction Code</b>: <u>" + HttpContext.Session.GetString("TxCode") + "</u>" +
                            "<hr>" +
                            "Please complete the payment below by entering your secure code." +
                        "</p>" +
                        "<iframe id='BankIframe' src='/BankiFrame/' style='width:500px;height:500px;border-radius:5px;border: 0;background-color: white;'></iframe>" +
                    "</div>" +
                "<button onclick='window.location = window.location.href.split(\"?\")[0];'>Home</button>";
            }
            else if (r1[0].InnerText == "0008")
            {
                ViewBag.DynamicCode = @"
	            <div style='color:black;padding:10px;'>" +
                        "<p style='font-weight: 400;font-size: 20px;'>" +
                            "<u><b>0008 - Confirmation Received</b></u>, Confirmation Notification Will Be Sent To The Notification URL" +
						    "<hr>" +
						    "<br>" +
                            "<b>Transaction Code</b>: <u>" + HttpContext.Session.GetString("TxCode") + "</u>" +
                        "</p>" +
                "</div>" +
                "<button onclick='window.location = window.location.href.split(\"?\")[0];'>Home</button>";
            }
            //INFO: RBID
            else if (r1[0].InnerText == "0044")
            {
                //INFO: Save RBID
                XmlNodeList rbid = ResponseData.GetElementsByTagName("RBID");
                //INFO: If You Wish An RBID To Be Used, Save The RBID To Your DB.
                //      Here I Am Simply Printing It On The Screen,
                //      Normally It Would Be Stored & Then Further Used.

                ViewBag.DynamicCode = @"
	            <div style='color:black;padding:10px;'>" +
                        "<p style='font-weight: 400;font-size: 20px;'>" +
                            "<u><b>0044 - Successful Transaction</b></u>, Successfully Generated An RBID!" +
						    "<hr>" +
						    "<br>" +
                            "<b>Generated RBID</b>: <u>" + rbid[0].InnerText + "</u>" +
						    "<br>" +
						    "<br>" +
                            "<b>Transaction Code</b>: <u>" + HttpContext.Session.GetString("TxCode") + "</u>" +
                        "</p>" +
                "</div>" +
                "<button onclick='window.location = window.location.href.split(\"?\")[0];'>Home</button>";
            }
            else //INFO: Else, An Error Occurred
            {
                // R2 is HTML-encoded, so the error text appears exactly as the gateway sent it.
                ViewBag.DynamicCode = @"
                <div style='color:black;padding:10px;'>" +
                    "<p style='font-weight: 400;font-size: 20px;'>" +
                        "<u><b>An Error Occurred!</b></u>" +
                        "<hr>" +
                        "<br>" +
                        "<b>Error Code</b>: <u>" + r1[0].InnerText + "</u>" +
                        "<br>" +
                        "<b>Error Description</b>: <u>" + WebUtility.HtmlEncode(r2[0].InnerText) + "</u>" +
                    "</p>" +
                "</div>" +
                "<button onclick='window.location = window.location.href.split(\"?\")[0];'>Home</button>";
            }

            // Every branch sets DynamicCode before this, and FormVisible is always true after a
            // post.
            return View();
        }
    }
}
