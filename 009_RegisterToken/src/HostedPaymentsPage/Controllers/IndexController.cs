/*
 * Registers a freshly generated GUID as a token with a remote service over HTTP and renders the
 * outcome as HTML. Index copies the API credentials from configuration into the session. It then
 * posts a URL-encoded form carrying those credentials, a separate message GUID, the registertoken
 * signature and an XML Data block whose R1 holds the token. The first R1 in the XML reply picks
 * the branch. The resulting markup reaches the view through ViewBag.DynamicCode.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Net;
using System.IO;
using System.Text;
using System.Xml;
using Microsoft.Extensions.Configuration;

namespace HostedPaymentsPage.Controllers
{
    public class IndexController : Controller
    {
        private IConfiguration _configuration;

        /// <summary>
        /// Configuration is supplied by dependency injection and supplies the APIDetails keys read
        /// in Index.
        /// </summary>
        public IndexController(IConfiguration Configuration)
        {
            _configuration = Configuration;
        }

        public IActionResult Index()
        {
            //Load configurations from appsettings.json
            HttpContext.Session.SetString("Username", _configuration["APIDetails:Username"]);
            // The post data below reads these values back from the session, so they must be stored
            // before the request is built.
            HttpContext.Session.SetString("Password", _configuration["APIDetails:Password"]);
            HttpContext.Session.SetString("VendorID", _configuration["APIDetails:VendorID"]);

            //Generate guid to use as token - could be changed to whatever is required
            string guid = Guid.NewGuid().ToString();

            //Define XMLHTTPRequest
            HttpWebRequest xmlHttpRequest = (HttpWebRequest)WebRequest.Create(_configuration["APIDetails:ServiceURL"]);

            //Encode UTF8
            var encoding = new UTF8Encoding();

            //Define message parameters
            var postData = "username=" + WebUtility.UrlEncode(HttpContext.Session.GetString("Username"));
            // Each credential is URL-encoded so that characters such as & or = cannot split the
            // form fields; the message ID is a new GUID, distinct from the token.
            postData += "&password=" + WebUtility.UrlEncode(HttpContext.Session.GetString("Password"));
            postData += "&messageId=" + Guid.NewGuid().ToString();
            postData += "&ApiSignature=registertoken";

            //URL encode data parameters
            postData += "&Data=" + WebUtility.UrlEncode(@"
            <R>
	            <R1>" + guid +
	            @"</R1>
	            <R2>eCOMM</R2>
			    <R3>C-Sharp</R3>
			    <R4>SDK - RegisterToken</R4>
			    <R5>Unit 1 Sample Estate</R5>
			    <R6>Exampleville</R6>
			    <R7>Sampleford</R7>
			    <R8></R8>
			    <R9>IE</R9>
			    <R10>Example County</R10>
            </R>");

            //Encode request
            var encData = encoding.GetBytes(postData);

            //Define request parameters
            xmlHttpRequest.Method = "POST";
            xmlHttpRequest.ContentType = "application/x-www-form-urlencoded";
            // encData and byteArray hold the same UTF-8 bytes of postData, so the declared length
            // matches what is written; for example, 300 ASCII characters give 300 bytes.
            xmlHttpRequest.ContentLength = encData.Length;
            byte[] byteArray = Encoding.UTF8.GetBytes(postData);
            Stream postStream = xmlHttpRequest.GetRequestStream();

            //Write to Request Stream
            postStream.Write(byteArray, 0, byteArray.Length);
            // Closing the stream finishes the request body before GetResponse is called.
            postStream.Close();

            //Get response
            using HttpWebResponse response = (HttpWebResponse)xmlHttpRequest.GetResponse();

            //Get response data string
            var stResponse = new StreamReader(response.GetResponseStream()).ReadToEnd();
            XmlDocument xmlResponse = new XmlDocument();
            xmlResponse.LoadXml(stResponse);
            // Only element 0 of each list is read below, so the reply must contain an R1, plus an
            // R2 whenever R1 is not 0060.
            XmlNodeList R1Node = xmlResponse.GetElementsByTagName("R1");
            XmlNodeList R2Node = xmlResponse.GetElementsByTagName("R2");

            //Check response and display results
            if (R1Node[0].InnerText == "0060")
            {
                // The token displayed is the locally generated guid, not a value taken from the
                // reply.
                ViewBag.DynamicCode = @"
	            <p><u>0060 Token Registered</u></p>
			    <hr>
			    <h3><u>Information</u></h3>
			    <p>
				    <b>Token:</b> " + guid + @"
                </p>";
            }
            else
            {
                // On failure, R2 holds the gateway's error text, which is inserted into the page
                // HTML-encoded.
                ViewBag.DynamicCode = @"
                <p><u>An error occurred.</u> Error: " + WebUtility.HtmlEncode(R2Node[0].InnerText) + @"</p>
                <button onclick='window.location = ""/""'>Home</button>";
            }

            return View();
        }
    }
}
