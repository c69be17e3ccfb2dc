using Xunit;

namespace JobTests
{
    // The gateway's refusals, each shown on the error branch of the application that met it.
    [Collection("Apps")]
    public class ErrorPathTests
    {
        private readonly Apps _apps;
        private readonly Browser _browser = new Browser();

        public ErrorPathTests(Apps apps)
        {
            _apps = apps;
        }

        [Theory]
        [InlineData("004", null)]
        [InlineData("008", null)]
        [InlineData("010", "1000")]
        [InlineData("SaleWithPreAuth", "1000")]
        [InlineData("011", "1000")]
        public async Task AWrongSecureCodeIsRefusedOnConfirm(string app, string amount)
        {
            // With no amount the application is opened with a GET; otherwise its amount form is
            // posted.
            string page = amount == null ? await _browser.Get(_apps.Url(app)) : await _browser.Post(_apps.Url(app), ("TotalAmount", amount));
            // The test card's code is 1234 (see Browser.Sale), so "0000" leaves the PaRes with
            // Passed false and Confirm refuses with 3004.
            page = await _browser.SecureCode(page, "0000");
            Assert.Contains("an error occurred", page, StringComparison.OrdinalIgnoreCase);
            Assert.Contains("The cardholder failed 3-D Secure authentication.", page);
        }

        // 011 asks for its DCC rate first, so the refusal is the rate query's, on its outer panel.
        [Theory]
        [InlineData("005", "10.50")]
        [InlineData("007", "10.50")]
        [InlineData("010", "10.50")]
        [InlineData("011", "10.50")]
        [InlineData("005", "")]
        public async Task AnAmountThatIsNotAWholeNumberIsRefused(string app, string amount)
        {
            // CheckAmount wants digits only, so "10.50" fails on the dot. An empty string passes
            // the digit check, since All is true for no characters, but then fails long.TryParse,
            // so it gives the same text.
            string page = await _browser.Post(_apps.Url(app), ("TotalAmount", amount));
            Assert.Contains("an error occurred", page, StringComparison.OrdinalIgnoreCase);
            Assert.Contains("The amount must be a whole number of minor units above 0.", page);
        }

        [Theory]
        [InlineData("002")]
        [InlineData("003")]
        public async Task ClearingAnUnknownTxCodeIsRefused(string app)
        {
            // A fresh Guid is never a registered TxCode, so AuthorisedSale refuses with 4001
            // before anything is cleared.
            string page = await _browser.Post(_apps.Url(app), ("TxCode", Guid.NewGuid().ToString()), ("TotalAmount", "1000"));
            Assert.DoesNotContain("0044", page);
            Assert.Contains("Unknown TxCode.", page);
        }

        [Fact]
        public async Task ARefundAboveWhatIsLeftIsRefused()
        {
            // Sale authorises 1000. The first refund of 600 leaves 1000 - 600 = 400, so the second
            // 600 is above it and is refused with 5003.
            string txCode = await _browser.Sale(_apps.Url("010"));
            Assert.Contains("0054 Successful Refund", await _browser.Post(_apps.Url("006"), ("TxCode", txCode), ("TotalAmount", "600"), ("Reason", "Part")));
            string page = await _browser.Post(_apps.Url("006"), ("TxCode", txCode), ("TotalAmount", "600"), ("Reason", "Rest"));
            Assert.Contains("An error occurred.</u> Error: The amount is above what is left to refund.", page);
        }

        [Fact]
        public async Task AnUnknownRbidIsRefused()
        {
            // NewId gives hex digits, so "UNKNOWN" is never an RBID, and RecurringBilling refuses
            // with 6001 before it looks at the status.
            string page = await _browser.Post(_apps.Url("001"), ("rbid", "UNKNOWN"), ("rbstatus", "0"));
            Assert.Contains("An Error Occurred!", page);
            Assert.Contains("Unknown RBID.", page);
        }

        [Fact]
        public async Task ARefusedCardOnTheHostedPageGoesToNonSuccessfulUrl()
        {
            string hosted = await _browser.Frame(await _browser.Post(_apps.Url("007"), ("TotalAmount", "1500")));
            // The month, next year's expiry and the CSC all pass, so only the number fails: its
            // IsValidCardNumber sum comes to 39, not a multiple of 10. The browser does not follow
            // redirects, so the Location of this last response is the NonSuccessfulURL that Apps
            // gave 007.
            await _browser.Submit(hosted, ("number", "5424320000000818"), ("month", "12"), ("year", (DateTime.Today.Year + 1).ToString()), ("csc", "123"));
            Assert.Equal(_apps.Url("007") + "/?result=NonSuccessful", _browser.Response.Headers.Location?.ToString());
        }
    }
}
