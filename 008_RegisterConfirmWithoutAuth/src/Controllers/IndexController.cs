/*
 * Runs the first step of the payment. It sends a register request to the configured ServiceURL and
 * branches on the R1 code in the reply. Username, Password, VendorID, TxCode and Amount are saved
 * in session because TermURLController reads them from there for the confirm request, and the
 * session expires after one minute idle. On 0000 it also saves R3, R4 and R5 for
 * BankiFrameController and renders an iframe pointing to it. The TermURL it sends in R42 leads the
 * later POST to TermURLController.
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
	public class IndexController : Controller
    {
        private IConfiguration _configuration;
        public IndexController(IConfiguration Configuration)
        {
            _configuration = Configuration;
        }
        
        public IActionResult Index()
        {
            // Kept as a string because it is only copied: into session, into R3 of the request,
            // and later into the confirmation HTML, with "1000" passing through unchanged.
            String Amount = "1000";

            // 978 - Euro (EUR)
            // 826 - Pounds Sterling (GBP)
            // 840 - US Dollars (USD)
            String CurrencyCode = "978"; 

            String TermURL = Request.Scheme + "://" + Request.Host + "/TermURL/";


            // The below variables are used for testing purposes.
            // Please Change These Values.
            // But be aware if you change the card type you will
            // need to populate all of these Values below
            String CardType = "MSA"; // Card Type
            String CardNumber = "5424320000000819"; // Card Number
            String CardExpMonth = "12"; // Card Expiry Month (Inluding Leading Zero)
            String CardExpYear = "2018"; // Card Expiry Year 
            String Cvv2 = "001"; // Security Number on The Rear of The Card

            // The confirm request in TermURLController reads these from session rather than from
            // configuration, so both requests must be sent within one session.
            HttpContext.Session.SetString("Username", _configuration["APIDetails:Username"]);
            HttpContext.Session.SetString("Password", _configuration["APIDetails:Password"]);
            HttpContext.Session.SetString("VendorID", _configuration["APIDetails:VendorID"]);
            
            HttpContext.Session.SetString("SucessfulURL", _configuration["APIDetails:SucessfulURL"]);
            HttpContext.Session.SetString("NonSuccessfulURL", _configuration["APIDetails:NonSuccessfulURL"]);

            // A new GUID on every visit to Index overwrites the previous one, so the confirm step
            // always uses the TxCode from the latest register request in this session.
            HttpContext.Session.SetString("TxCode", Guid.NewGuid().ToString());
            HttpContext.Session.SetString("Amount", Amount);
            
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12; // Stronger secure connection is required to connect to gateway.
            // The same endpoint serves both steps. Only the ApiSignature field, register here and
            // confirm in TermURLController, tells them apart.
            HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(_configuration["APIDetails:ServiceURL"]);
            UTF8Encoding encoding = new UTF8Encoding();
            // The body is form-urlencoded. Each value goes through UrlEncode so that the & and =
            // inside values cannot split fields. The messageId GUID needs no encoding because it
            // holds only hex digits and hyphens.
            string requestString = "username=" + WebUtility.UrlEncode(HttpContext.Session.GetString("Username"));
            requestString = requestString + "&password=" + WebUtility.UrlEncode(HttpContext.Session.GetString("Password"));
            requestString = requestString + "&messageId=" + Guid.NewGuid().ToString();
            requestString = requestString + "&ApiSignature=register";
            // The whole XML string is URL-encoded once as the Data field. The tabs and line breaks
            // between elements are sent as part of it.
            requestString = requestString   + "&Data=" + WebUtility.UrlEncode("<R>\r\n" +
            "\t        <R1>C</R1>\r\n" +
            "\t\t    <R2>" + HttpContext.Session.GetString("TxCode") + "</R2>\r\n" +
            "\t\t    <R3>" + HttpContext.Session.GetString("Amount") + "</R3>\r\n" +
            
            "\t\t    <R4>0</R4>\r\n" +
            
            "\t\t    <R5>eCOMM</R5>\r\n" +
            "\t\t    <R6>C-Sharp</R6>\r\n" +
            "\t\t    <R7>SDK RegisterConfirmWithoutAuth (Route1)</R7>\r\n" +
            "\t\t    <R8>Example Business Park</R8>\r\n" +
            "\t\t    <R9>Sampletown</R9>\r\n" +
            "\t\t    <R10>Exampleville</R10>\r\n" +
            "\t\t    <R11></R11>\r\n" +
            "\t\t    <R12>Examplecounty</R12>\r\n" +
            "\t\t    <R13>IE</R13>\r\n" +
            "\t\t    <R14>0123456789000</R14>\r\n\r\n" +

            "\t\t    <R15>" + CardType + "</R15>\r\n" +
            "\t\t    <R16>" + CardNumber + "</R16>\r\n" +
            "\t\t    <R17>" + CardExpMonth + "</R17>\r\n" +
            "\t\t    <R18>" + CardExpYear + "</R18>\r\n" +
            "\t\t    <R19>" + Cvv2 + "</R19>\r\n\r\n" +

            "\t\t    <R20>" + CurrencyCode + "</R20>\r\n" +
            "\t\t    <R21>0</R21>\r\n\r\n" +

            "\t\t    <R22>eCOMM</R22>\r\n" +
            "\t\t    <R23>C-Sharp</R23>\r\n" +
            "\t\t    <R24>SDK RegisterConfirmWithoutAuth (Route1)</R24>\r\n" +
            "\t\t    <R25>Example Business Park</R25>\r\n" +
            "\t\t    <R26>Sampletown</R26>\r\n" +
            "\t\t    <R27>Exampleville</R27>\r\n" +
            "\t\t    <R28></R28>\r\n" +
            "\t\t    <R29>Examplecounty</R29>\r\n" +
            "\t\t    <R30>IE</R30>\r\n" +
            "\t\t    <R31>0123456789000</R31>\r\n\r\n" +

            "\t\t    <R32>6941</R32>\r\n\r\n" +

            "\t\t    <R33>ALEX</R33>\r\n" +
            "\t\t    <R34></R34>\r\n" +
            "\t\t    <R35>S</R35>\r\n\r\n" +

            "\t\t    <R36>acquiring@gateway.example</R36>\r\n" +
            "\t\t    <R37>203.0.113.10</R37>\r\n" +
            "\t\t    <R38>*/*</R38>\r\n" +
            "\t\t    <R39>Mozilla/5.0 (Linux; Android 4.4.4; Nexus 5 Build/KTU84P) AppleWebKit/537.36 (KHTML, like Gecko) Version/4.0 Chrome/33.0.0.0 Mobile Safari/537.36</R39>\r\n\r\n" +

            "\t\t    <R40>ResponseData</R40>\r\n" +
            "\t\t    <R41>bjswa46vt55r1230</R41>\r\n\r\n" +

            "\t\t    <R42>" + TermURL + "</R42>\r\n" +
            "\t\t    <R43>0</R43>\r\n" +
            "\t\t    <R44>0</R44>\r\n" +
            "\t\t  \r\n" +
            "\t\t    <R45>" + HttpContext.Session.GetString("VendorID") + "</R45></R>");

            // ContentLength comes from bytes, while data, a second UTF-8 encoding of the same
            // string, is what gets written. The two lengths therefore match, as the request
            // requires.
            byte[] bytes = encoding.GetBytes(requestString);
            webRequest.Method = "POST";
            webRequest.ContentType = "application/x-www-form-urlencoded";
            webRequest.ContentLength = bytes.Length;
            byte[] data = System.Text.Encoding.UTF8.GetBytes(requestString);
            // Method, ContentType and ContentLength must be set before the request stream is
            // opened. Closing it ends the body before GetResponse is called.
            Stream requestStream = webRequest.GetRequestStream();
            requestStream.Write(data, 0, data.Length);
            requestStream.Close();
        
            using HttpWebResponse webResponse = (HttpWebResponse)webRequest.GetResponse();
            
            // This read and the LoadXml below sit outside the try block. A network error, an error
            // status or malformed XML therefore throws out of the action instead of reaching the
            // catch below.
            String responseString = new StreamReader(webResponse.GetResponseStream()).ReadToEnd();
            
            XmlDocument responseXml = new XmlDocument();
            responseXml.LoadXml(responseString);
            
			// GetElementsByTagName matches at any depth, in document order, and [0] takes the
			// first match. If no R1 exists, nodes1[0] is null, and reading InnerText throws inside
			// the try.
			XmlNodeList nodes1 = responseXml.GetElementsByTagName("R1");
			XmlNodeList nodes2 = responseXml.GetElementsByTagName("R2");

            try
            {
                if (nodes1[0].InnerText == "0000")           // The Register Request Has Been Received.
                {
                    XmlNodeList nodes3 = responseXml.GetElementsByTagName("R3");
                    XmlNodeList nodes4 = responseXml.GetElementsByTagName("R4");
                    XmlNodeList nodes5 = responseXml.GetElementsByTagName("R5");

                    // These keys are the ones BankiFrameController reads to fill ACSURL, PAReq and
                    // MD.
                    HttpContext.Session.SetString("R3", nodes3[0].InnerText);
                    HttpContext.Session.SetString("R4", nodes4[0].InnerText);
                    HttpContext.Session.SetString("R5", nodes5[0].InnerText);

                    // The src /BankiFrame/ resolves through the default route to
                    // BankiFrameController.Index, which loads in its own request using the same
                    // session.
                    ViewBag.DynamicCode = "<iframe id='BankIframe' src='/BankiFrame/' height='400' width='400'></iframe>";
                }
                else if (nodes1[0].InnerText == "0008")      // Confirmation Received
                {
                    // Here the reply needs no further step, so the summary is built at once from
                    // the TxCode and Amount in session.
                    ViewBag.DynamicCode = "\r\n" +
                    "\t                    <p><u>0008 Confirmation Received</u></p>\r\n" +
                    "                        <hr>\r\n" +
                    "                        <h3><u>Information</u></h3>\r\n" +
                    "                        <p>\r\n" +
					"\t                        <b>TxCode:</b> " + HttpContext.Session.GetString("TxCode") + 
					"\r\n\t                        <br>\r\n" +
					"\t                        <b>TotalAmount:</b> " + HttpContext.Session.GetString("Amount") + 
                    "\r\n                        </p>";
                }
                else
                {
                    // For any other code the R2 text is shown. HtmlEncode turns characters such as
                    // < and & into entities before the text is joined into the markup string.
                    ViewBag.DynamicCode = "\r\n" +
                    "                    An error occurred. Error: " + WebUtility.HtmlEncode(nodes2[0].InnerText);
                }
            }
            catch(Exception e)
            {
                // Reached when an expected node is missing, for example when nodes2[0] is null in
                // the else branch.
                ViewBag.DynamicCode = "\r\n" +
                "                    An error occurred. Error: " + WebUtility.HtmlEncode(e.Message);
            }
            
            return View();
        }
    }
}
