/*
 * Registers a card payment with the service at the configured APIDetails:ServiceURL, then picks
 * the page content from the reply. Index builds the register request from fixed sample values. It
 * stores the credentials, vendor ID, a new transaction code and the amount in the session, and
 * posts them form-encoded with the XML payload in the Data field. The reply's R1 code decides what
 * is shown: "0000" saves R3–R5 in the session and embeds an iframe at /BankiFrame/, whose
 * controller reads them back; "0008" and "0044" show the recurring ID; any other code shows the R2
 * message. TermURLController later reads these session values, so this action must run first in
 * the same session.
 */
using System;
using System.Net;
using System.IO;
using System.Text;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using System.Xml;

namespace RegisterConfirmWithoutAuth.Controllers
{
    /// <summary>
    /// Holds a single action, reached at the site root through the default route's Index controller
    /// and Index action.
    /// </summary>
    public class IndexController : Controller
    {
        /// <summary>
        /// Supplies the APIDetails keys (Username, Password, VendorID, ServiceURL) used to build
        /// and send the request.
        /// </summary>
        private IConfiguration _configuration;

        public IndexController(IConfiguration Configuration)
        {
            _configuration = Configuration;
        }

        public IActionResult Index()
        {
            //Declare transaction variables
            string amount = "1000"; //Amount in cent/pence etc.

            //Requires transaction currency data, we've provided test data here.
            string acquirerCurrency = "978"; // ISO 4217 currency code for the transaction currency 
            string termUrl = Request.Scheme + "://" + Request.Host + "/TermURL/"; //Required: Termurl to be used in confirm request
            string cc_cardType = "MSA"; // Three letter card type code
            string cc_cardNumber = "5424320000000819"; //Test MasterCard number
            string cc_expMonth = "12"; // Numeric Representation Without the month, example December -> 12, January -> 1
            string cc_expYear = "2018"; // YYYY format
            string cc_csc = "001"; // CVV / CVC

            // These session entries are the shared state for the later confirm step, which reads
            // them back instead of reading configuration again.
            HttpContext.Session.SetString("Username", _configuration["APIDetails:Username"]);
            HttpContext.Session.SetString("Password", _configuration["APIDetails:Password"]);
            HttpContext.Session.SetString("VendorID", _configuration["APIDetails:VendorID"]);
            // A new GUID on every call, so each load of this page starts a separate transaction;
            // the same value goes into R2 here and into R2 of the confirm request.
            HttpContext.Session.SetString("TxCode", System.Guid.NewGuid().ToString());
            HttpContext.Session.SetString("Amount", amount);


            // One request object is created per call and used only once below.
            HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(_configuration["APIDetails:ServiceURL"]);

            //Setup our standard API request
            string requestContent = "username=" + WebUtility.UrlEncode(HttpContext.Session.GetString("Username"));
            requestContent += "&password=" + WebUtility.UrlEncode(HttpContext.Session.GetString("Password"));
            // messageId is a separate GUID from TxCode, so it is new for every API call, even
            // within one transaction.
            requestContent += "&messageId=" + System.Guid.NewGuid().ToString();
            requestContent += "&ApiSignature=register";
            // The whole XML block is URL-encoded as a single form value, so its angle brackets,
            // slashes and the ampersand-free text survive form encoding; the values are inserted
            // into the XML as they are.
            requestContent += "&Data=" + WebUtility.UrlEncode("" +
            "\r\n            <R>" +
            "\r\n\t            <R1>C</R1>" +

                //Billing Tags
            "\r\n\t\t        <R2>" + HttpContext.Session.GetString("TxCode") + "</R2>" +
            "\r\n\t\t        <R3>" + HttpContext.Session.GetString("Amount") + "</R3>" +
            "\r\n\t\t        <R4>0</R4>" +
            "\r\n\t\t        <R5>eCOMM</R5>" +
            "\r\n\t\t        <R6>C-Sharp</R6>" +
            "\r\n\t\t        <R7>SDK RegisterConfirmWithoutAuth (Route1)</R7>" +
            "\r\n\t\t        <R8>Sample Business Park</R8>" +
            "\r\n\t\t        <R9>Sampletown</R9>" +
            "\r\n\t\t        <R10>Samplevale</R10>" +
            "\r\n\t\t        <R11></R11>" +
            "\r\n\t\t        <R12>Samplecounty</R12>" +
            "\r\n\t\t        <R13>IE</R13>" +
            "\r\n\t\t        <R14>0790000000000</R14>" +
            "\r\n" +

                //Credit Card Tags
            "\r\n\t\t        <R15>" + cc_cardType + "</R15>" +
            "\r\n\t\t        <R16>" + cc_cardNumber + "</R16>" +
            "\r\n\t\t        <R17>" + cc_expMonth + "</R17>" +
            "\r\n\t\t        <R18>" + cc_expYear + "</R18>" +
            "\r\n\t\t        <R19>" + cc_csc + "</R19>" +
            "\r\n" +

                //Transaction Details Tags
            "\r\n\t\t        <R20>" + acquirerCurrency + "</R20>" + // ISO 4217 currency code for the transaction currency
            "\r\n\t\t        <R21>0</R21>" +
            "\r\n" +

                //cardholder/shipping details tags
            "\r\n\t\t        <R22>eCOMM</R22>" +
            "\r\n\t\t        <R23>C-Sharp</R23>" +
            "\r\n\t\t        <R24>SDK RegisterConfirmWithoutAuth (Route1)</R24>" +
            "\r\n\t\t        <R25>Sample Business Park</R25>" +
            "\r\n\t\t        <R26>Sampletown</R26>" +
            "\r\n\t\t        <R27>Samplevale</R27>" +
            "\r\n\t\t        <R28></R28>" +
            "\r\n\t\t        <R29>Samplecounty</R29>" +
            "\r\n\t\t        <R30>IE</R30>" +
            "\r\n\t\t        <R31>0790000000000</R31>" +
            "\r\n" +

            "\r\n\t\t        <R32>6941</R32>" +
            "\r\n" +

            "\r\n\t\t        <R33>MARK</R33>" +
            "\r\n\t\t        <R34></R34>" +
            "\r\n\t\t        <R35>S</R35>" +
            "\r\n" +

            "\r\n\t\t        <R36>acquiring@merchant.example</R36>" +
            "\r\n\t\t        <R37>203.0.113.10</R37>" +
            "\r\n\t\t        <R38>*/*</R38>" +
            "\r\n\t\t        <R39>Mozilla/5.0 (Linux; Android 4.4.4; Nexus 5 Build/KTU84P) AppleWebKit/537.36 (KHTML, like Gecko) Version/4.0 Chrome/33.0.0.0 Mobile Safari/537.36</R39>" +
            "\r\n" +

            "\r\n\t\t        <R40>ResponseData</R40>" +
            "\r\n\t\t        <R41>bjswa46vt55r1230</R41>" +
            "\r\n" +

            "\r\n\t\t        <R42>" + termUrl + "</R42>" + // The URL where the cardholder will be returned following authentication. 
                                                          //The PaRes and MD will be POSTed to this URL.
            "\r\n\t\t        <R43>0</R43>" +
            "\r\n\t\t        <R44>0</R44>" +
            "\r\n" +

                //Recurring Tags
            "\r\n\t\t        <R45>" + HttpContext.Session.GetString("VendorID") + "</R45>" +
            "\r\n" +

            "\r\n                <RB>" +
            "\r\n\t\t            <T>M</T>" +
            "\r\n\t\t            <A></A>" +
            "\r\n\t\t        </RB>" +
            "\r\n            </R>");

            //Retrieving response.
            httpWebRequest.Method = "POST";
            // The body is a form-encoded string, matching the username=…&Data=… pairs built above.
            httpWebRequest.ContentType = "application/x-www-form-urlencoded";
            var data = Encoding.UTF8.GetBytes(requestContent);
            // Closing the request stream completes the body; it has to happen before GetResponse,
            // which sends the request and waits for the reply.
            var streamWriter = httpWebRequest.GetRequestStream();
            streamWriter.Write(data, 0, data.Length);
            streamWriter.Close();
            using HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
            // Reads the whole reply as text; the using declarations dispose the reader and
            // response when the method returns.
            using var streamReader = new StreamReader(httpWebResponse.GetResponseStream());
            string httpResponse = streamReader.ReadToEnd();

            //Load our response into an XML document
            XmlDocument responseDoc = new XmlDocument();
            // With no resolver, external entities and DTDs named in the reply are not fetched
            // while loading.
            responseDoc.XmlResolver = null;
            // LoadXml throws an XmlException if the reply is not well-formed XML, and the action
            // then ends with that exception.
            responseDoc.LoadXml(httpResponse);

            //Fetch the result code to check if our register was a success and redirect accordingly
            XmlNodeList responseCode = responseDoc.GetElementsByTagName("R1");
            XmlNodeList responseMsg = responseDoc.GetElementsByTagName("R2");
            // RBID is read only in the 0008 and 0044 branches, which expect the reply to contain
            // it.
            XmlNodeList recurringID = responseDoc.GetElementsByTagName("RBID");

            // "0000" means the card needs bank authentication: the ACS URL, PaReq and MD returned
            // in R3–R5 are handed on through the session.
            if (responseCode[0].InnerText == "0000")
            {
                //Fetch the card data
                XmlNodeList acsUrl = responseDoc.GetElementsByTagName("R3");
                XmlNodeList paReq = responseDoc.GetElementsByTagName("R4");
                XmlNodeList md = responseDoc.GetElementsByTagName("R5");
                //Assign these values to session variables to be redirected to the BankIframeController
                HttpContext.Session.SetString("R3", acsUrl[0].InnerText);
                HttpContext.Session.SetString("R4", paReq[0].InnerText);
                HttpContext.Session.SetString("R5", md[0].InnerText);

                //Return Dynamic code to redirect to the BankIframeController for display.
                ViewBag.DynamicCode = "<iframe id='BankIframe' src='/BankiFrame/' height='400' width='400'></iframe>";
            }
            else if (responseCode[0].InnerText == "0008") // 0008 response code, This response is *NOT* 3DS compatible.
            {
                // Builds HTML for the view from the recurring ID, transaction code and amount of
                // this transaction.
                ViewBag.DynamicCode = "" +
                "\r\n\t                <p><u>0008 Confirmation Received & Recurring Added Successfully</u></p>" +
                "\r\n                    <hr>" +
                "\r\n                    <h3><u>Information</u></h3>" +
                "\r\n                    <p>" +
                "\r\n                        <b>Recurring ID:</b> " + recurringID[0].InnerText + "" +
                "\r\n                        <br>" +
                "\r\n\t                    <b>TxCode:</b> " + HttpContext.Session.GetString("TxCode") + "" +
                "\r\n\t                    <br>" +
                "\r\n\t                    <b>TotalAmount:</b> " + HttpContext.Session.GetString("Amount") + "" +
                "\r\n                    </p>";
            }
            else if (responseCode[0].InnerText == "0044") // 0044 response code, Successful transaction
            {
                // Same markup as the 0008 branch except for the heading.
                ViewBag.DynamicCode = "" +
                "\r\n\t                <p><u>0044 Successful Transaction & Recurring Added Successfully!</u></p>" +
                "\r\n                    <hr>" +
                "\r\n                    <h3><u>Information</u></h3>" +
                "\r\n                    <p>" +
                "\r\n                        <b>Recurring ID:</b> " + recurringID[0].InnerText + "" +
                "\r\n                        <br>" +
                "\r\n\t                    <b>TxCode:</b> " + HttpContext.Session.GetString("TxCode") + "" +
                "\r\n\t                    <br>" +
                "\r\n\t                    <b>TotalAmount:</b> " + HttpContext.Session.GetString("Amount") + "" +
                "\r\n                    </p>";
            }
            else //Return Dynamic code to return our ERROR MESSAGE
            {
                //Else an error was received
                ViewBag.DynamicCode = "" +
                "\r\n                <p><u>An error occurred.</u> Error: " + WebUtility.HtmlEncode(responseMsg[0].InnerText) + "</p>";
            }

            // The view renders ViewBag.DynamicCode, set by exactly one of the branches above.
            return View();
        }
    }
}
