// Stand-in for the payment gateway: the pages a browser sees, the 3-D Secure ACS page and the
// hosted payment page.
using System.Net;
using Microsoft.AspNetCore.Mvc;

namespace Gateway.Controllers
{
    public class PagesController : Controller
    {
        private readonly GatewayState _state;

        public PagesController(GatewayState state)
        {
            _state = state;
        }

        // The BankiFrame form of the applications posts PaReq, MD and TermUrl here.
        [HttpPost("/acs")]
        public IActionResult Acs(string PaReq, string MD, string TermUrl)
        {
            Sale sale;
            lock (_state)
            {
                sale = _state.FindPending(PaReq, MD);
            }
            if (sale == null)
                return Page("Unknown PaReq or MD.", 400);
            return Page($@"<p>Amount: {sale.Amount} ({sale.Currency}), card ending {sale.CardNumber.Substring(sale.CardNumber.Length - 4)}</p>
<form method='post' action='/acs/check'>
    {Hidden("PaReq", PaReq)}{Hidden("MD", MD)}{Hidden("TermUrl", TermUrl)}
    <label>Secure code <input name='code' type='password' required /></label>
    <button type='submit'>Submit</button>
</form>");
        }

        // The answer page posts PaRes and MD on to the merchant's TermUrl.
        [HttpPost("/acs/check")]
        public IActionResult AcsCheck(string PaReq, string MD, string TermUrl, string code)
        {
            string paRes = GatewayState.NewId();
            lock (_state)
            {
                Sale sale = _state.FindPending(PaReq, MD);
                if (sale == null)
                    return Page("Unknown PaReq or MD.", 400);
                _state.Cards.TryGetValue(sale.CardNumber, out Card card);
                _state.PaResults[paRes] = new PaRes { TxCode = sale.TxCode, Passed = code == card?.SecureCode };
            }
            return Page($@"<form id='TermForm' method='post' action='{WebUtility.HtmlEncode(TermUrl)}'>
    {Hidden("PaRes", paRes)}{Hidden("MD", MD)}
    <button type='submit'>Continue</button>
</form>
<script>document.getElementById('TermForm').submit();</script>");
        }

        [HttpGet("/hpp/{token}")]
        public IActionResult HostedPage(string token)
        {
            PayToken payToken = Unpaid(token);
            if (payToken == null)
                return Page("Unknown or paid pay token.", 404);
            return Page($@"<p>Amount: {payToken.Amount}</p>
<form method='post'>
    <label>Card number <input name='number' required /></label>
    <label>Expiry month <input name='month' required /></label>
    <label>Expiry year <input name='year' required /></label>
    <label>CSC <input name='csc' required /></label>
    <button type='submit'>Pay</button>
</form>");
        }

        [HttpPost("/hpp/{token}")]
        public IActionResult HostedPay(string token, string number, string month, string year, string csc)
        {
            lock (_state)
            {
                PayToken payToken = Unpaid(token);
                if (payToken == null)
                    return Page("Unknown or paid pay token.", 404);
                bool valid = GatewayState.IsValidCardNumber(number) && GatewayState.IsValidMonth(month) && GatewayState.IsValidCsc(csc)
                    && int.TryParse(year, out int expiryYear) && expiryYear * 12L + int.Parse(month) >= DateTime.Today.Year * 12L + DateTime.Today.Month;
                if (!valid)
                    return Redirect(payToken.NonSuccessfulURL);
                payToken.Paid = true;
                return Redirect(payToken.SuccessfulURL);
            }
        }

        private PayToken Unpaid(string token)
        {
            lock (_state)
            {
                return _state.PayTokens.TryGetValue(token, out PayToken payToken) && !payToken.Paid ? payToken : null;
            }
        }

        private static string Hidden(string name, string value) =>
            $"<input type='hidden' name='{name}' value='{WebUtility.HtmlEncode(value)}' />";

        private ContentResult Page(string body, int status = 200) =>
            new ContentResult { Content = body, ContentType = "text/html; charset=utf-8", StatusCode = status };
    }
}
