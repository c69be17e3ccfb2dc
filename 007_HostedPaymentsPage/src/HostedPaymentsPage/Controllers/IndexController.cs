/*
 * Serves a page that, on POST, registers a payment with a remote service and shows the outcome.
 * The POST action copies API settings from configuration into the session and reads them back. It
 * builds a URL-encoded form body whose Data field holds an XML document and sends it
 * synchronously. It then parses the XML reply and puts an HTML fragment into ViewBag.DynamicCode
 * for the view to render. Session must be enabled in the request pipeline for the session calls to
 * work.
 */
using System;
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using System.Net;
using System.Xml;
using System.IO;
using System.Text;
using System.Security;

namespace HostedPaymentsPage.Controllers
{
    public class IndexController : Controller
    {
        /// <summary>
        /// Injected configuration; every APIDetails:* key read by the POST action comes from here.
        /// </summary>
        private IConfiguration _configuration;

        /// <summary>
        /// GET action: renders the view without setting FormVisible or DynamicCode, which only the
        /// POST action fills.
        /// </summary>
        public IActionResult Index()
        {
            return View();
        }

        public IndexController(IConfiguration Configuration)
        {
            _configuration = Configuration;
        }

        /// <summary>
        /// TotalAmount is bound from the posted form field of the same name.
        /// </summary>
        [HttpPost]
        public IActionResult Index(string TotalAmount)
        {
            ViewBag.FormVisible = true;
            // These session values are read back further down in this same request, so the request
            // body reflects the current configuration.
            HttpContext.Session.SetString("Username", _configuration["APIDetails:Username"]);
            HttpContext.Session.SetString("Password", _configuration["APIDetails:Password"]);
            HttpContext.Session.SetString("VendorID", _configuration["APIDetails:VendorID"]);
            HttpContext.Session.SetString("SuccessfulURL", _configuration["APIDetails:SuccessfulURL"]);
            HttpContext.Session.SetString("NonSuccessfulURL", _configuration["APIDetails:NonSuccessfulURL"]);

            //Create Merchant Reference on each iteration
            string MerchantReference = Guid.NewGuid().ToString();
            //Create Callback Reference on each iteration
            string CallbackReference = Guid.NewGuid().ToString();

            //Create request to daldeLia
            HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(_configuration["APIDetails:ServiceURL"]);
            UTF8Encoding encoding = new UTF8Encoding();

            //The API 'Username' and 'Password' are read from the session, filled from the configuration above
            string postData = "username=" + WebUtility.UrlEncode(HttpContext.Session.GetString("Username"));
            postData += "&password=" + WebUtility.UrlEncode(HttpContext.Session.GetString("Password"));
            // Each request gets a fresh messageId, separate from the two references above.
            postData += "&messageId=" + Guid.NewGuid().ToString();
            postData += @"&ApiSignature=registerpaybytoken";
            // The whole XML block is URL-encoded so its markup and whitespace survive inside one
            // form field; TotalAmount is passed through SecurityElement.Escape first, so a value
            // like 5<6 becomes 5&lt;6 in R12.
            postData += "&Data=" + WebUtility.UrlEncode(@"
            <R>
	            <R1>" + MerchantReference + @"</R1>
	            <R2>Example</R2>
			    <R3>C-Sharp</R3>
			    <R4>SDK - RegisterToken</R4>
			    <R5>Example Business Park</R5>
			    <R6>Sampletown</R6>
			    <R7>Exampleville</R7>
			    <R8></R8>
			    <R9>IE</R9>
			    <R10>Example County</R10>
                <R11>" + HttpContext.Session.GetString("VendorID") + @"</R11>
                <R12>" + SecurityElement.Escape(TotalAmount) + @"</R12>
                <R13>" + HttpContext.Session.GetString("SuccessfulURL") + @"</R13>
                <R14>" + HttpContext.Session.GetString("NonSuccessfulURL") + @"</R14>
                <R15>" + CallbackReference + @"</R15>
            </R>");

            byte[] data1 = encoding.GetBytes(postData);

            //Set some 'webRequest' parameters and write the HTTP POST request
            webRequest.Method = "POST";
            webRequest.ContentType = "application/x-www-form-urlencoded";
            // ContentLength must equal the bytes written below; data1 and byteArray both come from
            // UTF-8 encoding of the same postData, so their lengths agree.
            webRequest.ContentLength = data1.Length;
            byte[] byteArray = Encoding.UTF8.GetBytes(postData);
            Stream newStream = webRequest.GetRequestStream();
            newStream.Write(byteArray, 0, byteArray.Length);
            // Closing the request stream completes the body before GetResponse is called.
            newStream.Close();

            //Read the response from daldeLia
            using HttpWebResponse response = (HttpWebResponse)webRequest.GetResponse();
            using StreamReader reader = new StreamReader(response.GetResponseStream());
            string result = reader.ReadToEnd();

            //Load the result as an XML document
            XmlDocument xmlDoc = new XmlDocument();
            // LoadXml throws if the reply is not well-formed XML.
            xmlDoc.LoadXml(result);

            //Read the 'xmlDoc' and store the 'ResponseCode' in a variable 'ResponseCode'
            XmlNodeList ResponseCode = xmlDoc.GetElementsByTagName("R1");
            XmlNodeList ErrorMessage = xmlDoc.GetElementsByTagName("R2");

            // Branches on the text of the first R1 element; indexing [0] requires at least one R1
            // element in the reply.
            if (ResponseCode[0].InnerText == "0061")
            {
                XmlNodeList eCOMMPayToken = xmlDoc.GetElementsByTagName("R3");

                // The R3 text becomes the iframe source, so the payment form loads inside this
                // page.
                ViewBag.DynamicCode = @"
	                <u>0061 Pay Token Received, please complete payment below!</u><br><br>
			        <iframe id='CompletePayment' src='" + eCOMMPayToken[0].InnerText + @"' height='400' width='400'></iframe>";
            }
            else
            {
                //If the response isn't 'OK' then return the daldeLia error message
                ViewBag.DynamicCode = @"
                <p><u>An error occurred.</u> Error: " + WebUtility.HtmlEncode(ErrorMessage[0].InnerText) + @"</p>
                <button onclick='window.location = ""/""'>Home</button>";
            }
            return View();
        }
    }
}
