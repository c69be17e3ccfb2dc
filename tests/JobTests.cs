/*
 * End-to-end xUnit tests that drive each merchant page through a Browser and check the returned
 * HTML for the gateway's result texts. Every test gets page URLs and log waits from the Apps
 * fixture shared by the "Apps" collection. Clear, complete and refund tests first make a sale on
 * page 010 and reuse its TxCode. The recurring tests share RecurringSale, whose Recurring ID page
 * 001 then toggles.
 */
using Xunit;

namespace JobTests
{
    // One test for each job in APPS.md, run through the pages as a shopper or a merchant does.
    [Collection("Apps")]
    public class JobTests
    {
        /// <summary>
        /// Injected by xUnit through the constructor and shared by every test class in the "Apps"
        /// collection.
        /// </summary>
        private readonly Apps _apps;
        /// <summary>
        /// xUnit builds a new class instance for each test, so each test starts with its own
        /// Browser object.
        /// </summary>
        private readonly Browser _browser = new Browser();

        public JobTests(Apps apps)
        {
            _apps = apps;
        }

        // 004 registers a sale with recurring billing on its first page; returns the Recurring ID.
        private async Task<string> RecurringSale()
        {
            // No amount is posted to 004, so the 1000 checked below comes from the page itself.
            string page = await _browser.SecureCode(await _browser.Get(_apps.Url("004")), "1234");
            Assert.Contains("0044 Successful Transaction & Recurring Added Successfully!", page);
            Assert.Contains("<b>TotalAmount:</b> 1000", page);
            // Captures the upper-case hex digits after the label; Job01 posts them to 001 as rbid.
            return Browser.Match(page, "Recurring ID:</b> ([0-9A-F]+)");
        }

        [Fact]
        public async Task Job01_DeactivatesAndActivatesRecurringBilling()
        {
            string rbid = await RecurringSale();
            // Checks that a plain GET shows the form before anything is posted.
            Assert.Contains("<form", await _browser.Get(_apps.Url("001")));
            // Status 0 deactivates and 1 reactivates the same rbid, so the second post checks that
            // a deactivated schedule can be turned back on.
            Assert.Contains("0043 - Recurring Billing Is Now Deactivated!", await _browser.Post(_apps.Url("001"), ("rbid", rbid), ("rbstatus", "0")));
            Assert.Contains("0043 - Recurring Billing Is Now Activated!", await _browser.Post(_apps.Url("001"), ("rbid", rbid), ("rbstatus", "1")));
        }

        [Fact]
        public async Task Job02_ClearsAPayment()
        {
            string txCode = await _browser.Sale(_apps.Url("010"));
            string page = await _browser.Post(_apps.Url("002"), ("TxCode", txCode), ("TotalAmount", "1000"));
            Assert.Contains("0044 Successful Transaction, Payment Cleared!", page);
            Assert.Contains(txCode, page);
        }

        [Fact]
        public async Task Job03_CompletesAPreAuthorisedPayment()
        {
            string txCode = await _browser.Sale(_apps.Url("010"));
            Assert.Contains("Pre-Auth Completed!", await _browser.Post(_apps.Url("003"), ("TotalAmount", "1000"), ("TxCode", txCode)));
        }

        [Fact]
        public async Task Job04_RegistersARecurringSaleThrough3DSecure()
        {
            Assert.NotEmpty(await RecurringSale());
        }

        [Fact]
        public async Task Job05_RegistersARecurringSaleOfTheTypedAmount()
        {
            Assert.Contains("name=\"TotalAmount\"", await _browser.Get(_apps.Url("005")));
            // 2500 differs from 004's fixed 1000, so the amount check below shows the typed value
            // was used.
            string page = await _browser.Post(_apps.Url("005"), ("TotalAmount", "2500"));
            Assert.Contains("0000 - Card is 3D Secure", page);
            page = await _browser.SecureCode(page, "1234");
            Assert.Contains("0044 Successful Transaction & Recurring Added Successfully!", page);
            Assert.Contains("<b>TotalAmount:</b> 2500", page);
        }

        [Fact]
        public async Task Job06_RefundsAndReceivesTheNotification()
        {
            string txCode = await _browser.Sale(_apps.Url("010"));
            // Refunds 400 now and 100 later against the same sale.
            string page = await _browser.Post(_apps.Url("006"), ("TxCode", txCode), ("TotalAmount", "400"), ("Reason", "Damaged"));
            Assert.Contains("0054 Successful Refund", page);
            // Waits until 006's output shows the notification naming this TxCode and the
            // notification POST answered with 200, before sending the second refund.
            _apps.WaitFor("006", "<TxCode>" + txCode + "</TxCode>");
            _apps.WaitFor("006", "POST " + _apps.Url("006") + "/Notification/ - 200");
            page = await _browser.Post(_apps.Url("006"), ("TxCode", txCode), ("TotalAmount", "100"), ("Reason", "Lid & box returned"));
            Assert.Contains("0054 Successful Refund", page);
            // The ampersand in the reason appears escaped as &amp; in the XML notification.
            _apps.WaitFor("006", "<Reason>Lid &amp; box returned</Reason>");
        }

        [Fact]
        public async Task Job07_PaysOnTheHostedPaymentPage()
        {
            string page = await _browser.Post(_apps.Url("007"), ("TotalAmount", "1500"));
            Assert.Contains("0061 Pay Token Received", page);
            string hosted = await _browser.Frame(page);
            Assert.Contains("Amount: 1500", hosted);
            // Next year's expiry keeps the card unexpired whatever day the test runs.
            await _browser.Submit(hosted, ("number", "5424320000000819"), ("month", "12"), ("year", (DateTime.Today.Year + 1).ToString()), ("csc", "123"));
            // Success is read from the redirect Location of the last response, not from a page
            // body.
            Assert.Equal(_apps.Url("007") + "/?result=Successful", _browser.Response.Headers.Location?.ToString());
        }

        [Fact]
        public async Task Job08_RegistersASaleThrough3DSecure()
        {
            Assert.Contains("0044 Successful Transaction!", await _browser.SecureCode(await _browser.Get(_apps.Url("008")), "1234"));
        }

        [Fact]
        public async Task Job09_RegistersAToken()
        {
            string page = await _browser.Get(_apps.Url("009"));
            Assert.Contains("0060 Token Registered", page);
            // 36 characters of lower-case hex and hyphens is the length of a GUID string.
            Assert.Matches("<b>Token:</b> [0-9a-f-]{36}", page);
        }

        [Fact]
        public async Task Job10_SellsThrough3DSecure()
        {
            Assert.NotEmpty(await _browser.Sale(_apps.Url("010")));
        }

        [Fact]
        public async Task Job11_SaleWithPreAuth()
        {
            string page = await _browser.Post(_apps.Url("SaleWithPreAuth"), ("TotalAmount", "1000"));
            Assert.Contains("0044 - Successful Transaction</b></u>, Pre-Auth Successful", await _browser.SecureCode(page, "1234"));
        }

        // A second shopper's frame loads before the first shopper enters the secure code; each
        // confirm still goes out with its own sale.
        [Theory]
        [InlineData("004", null)]
        [InlineData("008", null)]
        [InlineData("SaleWithPreAuth", "1000")]
        [InlineData("011", "1000")]
        public async Task TwoShoppersAtOnceEachConfirmTheirOwnSale(string app, string amount)
        {
            var other = new Browser();
            // A null amount opens the page with a GET, any other amount POSTs it as TotalAmount.
            Func<Browser, Task<string>> open = browser => amount == null ? browser.Get(_apps.Url(app)) : browser.Post(_apps.Url(app), ("TotalAmount", amount));
            // The first shopper only loads the secure-code frame and stops there.
            string frame = await _browser.Frame(await open(_browser));
            // The second shopper opens the same page and completes the whole secure-code step in
            // between.
            Assert.Contains("Successful Transaction", await other.SecureCode(await open(other), "1234"));
            // The first shopper now authenticates on the frame loaded earlier; this passes only if
            // its confirm still finds its own sale after the other one finished.
            Assert.Contains("Successful Transaction", await _browser.Authenticate(frame, "1234"));
        }

        [Fact]
        public async Task Job12_SellsWithDcc()
        {
            string page = await _browser.Post(_apps.Url("011"), ("TotalAmount", "1000"));
            // Page 011 must first report the card as 3D Secure before the code is entered.
            Assert.Contains("0000 - Card is 3D Secure", page);
            Assert.Contains("0044 - Successful Transaction", await _browser.SecureCode(page, "1234"));
        }
    }
}
