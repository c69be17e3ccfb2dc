// Stand-in for the payment gateway: its API. Every answer is computed from the request and the
// state; a refusal answers R1 with a code of its own and R2 with what was wrong.
using System.Xml;
using System.Xml.Linq;
using Microsoft.AspNetCore.Mvc;

namespace Gateway.Controllers
{
    public class Refusal : Exception
    {
        public string Code { get; }

        public Refusal(string code, string text) : base(text)
        {
            Code = code;
        }
    }

    public class ServiceController : Controller
    {
        private static readonly HttpClient Notifier = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        private readonly GatewayState _state;

        public ServiceController(GatewayState state)
        {
            _state = state;
        }

        [HttpPost("/acqapi/service.ashx")]
        public IActionResult Index(string username, string password, string messageId, string ApiSignature, string Data)
        {
            XElement answer;
            try
            {
                lock (_state)
                {
                    answer = Handle(username, password, messageId, ApiSignature, Data);
                }
            }
            catch (Refusal refusal)
            {
                answer = Answer(refusal.Code, refusal.Message);
            }
            return Content(answer.ToString(), "text/xml");
        }

        private XElement Handle(string username, string password, string messageId, string signature, string data)
        {
            if (username != _state.Username || password != _state.Password)
                throw new Refusal("1001", "The username or password is wrong.");
            if (string.IsNullOrEmpty(messageId) || !_state.MessageIds.Add(messageId))
                throw new Refusal("1002", "The messageId is missing or was used before.");
            var handlers = new Dictionary<string, Func<XElement, XElement>>
            {
                ["register"] = Register,
                ["confirm"] = Confirm,
                ["clear"] = Clear,
                ["refund"] = Refund,
                ["deactivaterecurringbilling"] = RecurringBilling,
                ["registertoken"] = RegisterToken,
                ["registerpaybytoken"] = RegisterPayByToken,
                ["DccQuery"] = DccQuery
            };
            if (signature == null || !handlers.TryGetValue(signature, out Func<XElement, XElement> handler))
                throw new Refusal("1003", "Unknown ApiSignature.");
            XElement r;
            try
            {
                r = XElement.Parse(data ?? "");
            }
            catch (XmlException)
            {
                throw new Refusal("1004", "Data is not well-formed XML.");
            }
            return handler(r);
        }

        private XElement Register(XElement r)
        {
            CheckVendor(r, "R45");
            long amount = CheckAmount(r, "R3");
            string txCode = Field(r, "R2");
            if (string.IsNullOrEmpty(txCode) || _state.Sales.ContainsKey(txCode))
                throw new Refusal("2001", "The TxCode is missing or was used before.");
            string number = Field(r, "R16");
            if (!GatewayState.IsValidCardNumber(number))
                throw new Refusal("2002", "The card number is not valid.");
            if (!GatewayState.IsValidMonth(Field(r, "R17")))
                throw new Refusal("2003", "The expiry month must be 1 to 12.");
            if (!GatewayState.IsValidCsc(Field(r, "R19")))
                throw new Refusal("2004", "The CSC must be 3 or 4 digits.");
            if (!_state.Currencies.TryGetValue(Field(r, "R20") ?? "", out string currency))
                throw new Refusal("2005", "Unknown currency.");
            if (!GatewayState.IsUrl(Field(r, "R42")))
                throw new Refusal("2006", "R42 is not a URL.");
            XElement dccToken = r.Element("DCC")?.Element("TKN");
            if (dccToken != null)
            {
                if (!_state.DccRateTokens.TryGetValue(dccToken.Value.Trim(), out DccRate rate) || rate.Used || rate.CardNumber != number || rate.Amount != amount)
                    throw new Refusal("2007", "The DCC rate token is unknown, used, or for another card or amount.");
                rate.Used = true;
            }

            var sale = new Sale
            {
                TxCode = txCode,
                Amount = amount,
                Currency = currency,
                CardNumber = number,
                Recurring = r.Element("RB") != null,
                Fields = r.ToString()
            };
            _state.Sales[txCode] = sale;
            if (_state.Cards.TryGetValue(number, out Card card) && card.Enrolled)
            {
                sale.Pending = true;
                sale.PaReq = GatewayState.NewId();
                sale.MD = GatewayState.NewId();
                return Answer("0000", "3-D Secure authentication required",
                    new XElement("R3", $"{Request.Scheme}://{Request.Host}/acs"),
                    new XElement("R4", sale.PaReq),
                    new XElement("R5", sale.MD));
            }
            return Authorise(sale);
        }

        private XElement Confirm(XElement r)
        {
            CheckVendor(r, "R3");
            if (!_state.PaResults.TryGetValue(Field(r, "R1") ?? "", out PaRes paRes) || paRes.TxCode != Field(r, "R2"))
                throw new Refusal("3001", "The PaRes does not belong to this TxCode.");
            if (paRes.Used)
                throw new Refusal("3002", "The PaRes was used before.");
            paRes.Used = true;
            Sale sale = _state.Sales[paRes.TxCode];
            if (!sale.Pending)
                throw new Refusal("3003", "The sale is not waiting for confirmation.");
            sale.Pending = false;
            if (!paRes.Passed)
                throw new Refusal("3004", "The cardholder failed 3-D Secure authentication.");
            return Authorise(sale);
        }

        private XElement Authorise(Sale sale)
        {
            sale.Authorised = true;
            if (!sale.Recurring)
                return Answer("0044", "Successful Transaction");
            string rbid = GatewayState.NewId();
            _state.RecurringBillings[rbid] = true;
            return Answer("0044", "Successful Transaction", new XElement("RBID", rbid));
        }

        private XElement Clear(XElement r)
        {
            CheckVendor(r, "R3");
            long amount = CheckAmount(r, "R2");
            Sale sale = AuthorisedSale(r, "R1");
            if (sale.Cleared)
                throw new Refusal("4003", "The sale was cleared before.");
            if (amount > sale.Amount)
                throw new Refusal("4004", "The amount is above the sale's amount.");
            sale.Cleared = true;
            return Answer("0044", "Payment Cleared");
        }

        private XElement Refund(XElement r)
        {
            CheckVendor(r, "R4");
            long amount = CheckAmount(r, "R2");
            Sale sale = AuthorisedSale(r, "R1");
            if (amount > sale.Amount - sale.Refunded)
                throw new Refusal("5003", "The amount is above what is left to refund.");
            sale.Refunded += amount;

            // The notification goes out once the answer is sent; a failed delivery changes nothing.
            string url = Field(r, "R5");
            string notification = new XElement("R",
                new XElement("TxCode", sale.TxCode),
                new XElement("Amount", amount),
                new XElement("Reason", Field(r, "R3"))).ToString();
            Response.OnCompleted(async () =>
            {
                try
                {
                    await Notifier.PostAsync(url, new FormUrlEncodedContent(new Dictionary<string, string> { ["data"] = notification }));
                }
                catch (Exception)
                {
                }
            });
            return Answer("0054", "Successful Refund");
        }

        private XElement RecurringBilling(XElement r)
        {
            string rbid = Field(r, "R1") ?? "";
            if (!_state.RecurringBillings.ContainsKey(rbid))
                throw new Refusal("6001", "Unknown RBID.");
            string status = Field(r, "R2");
            if (status != "0" && status != "1")
                throw new Refusal("6002", "The status must be 1 (activate) or 0 (deactivate).");
            _state.RecurringBillings[rbid] = status == "1";
            return Answer("0043", status == "1" ? "Activate RecurringBilling Successful" : "Deactivate RecurringBilling Successful");
        }

        private XElement RegisterToken(XElement r)
        {
            string token = Field(r, "R1");
            if (string.IsNullOrEmpty(token) || !_state.Tokens.Add(token))
                throw new Refusal("7001", "The token is missing or was registered before.");
            return Answer("0060", "Token Registered");
        }

        private XElement RegisterPayByToken(XElement r)
        {
            CheckVendor(r, "R11");
            long amount = CheckAmount(r, "R12");
            var payToken = new PayToken { Amount = amount, SuccessfulURL = Field(r, "R13"), NonSuccessfulURL = Field(r, "R14") };
            if (!GatewayState.IsUrl(payToken.SuccessfulURL) || !GatewayState.IsUrl(payToken.NonSuccessfulURL))
                throw new Refusal("8001", "SuccessfulURL and NonSuccessfulURL must be URLs.");
            string token = GatewayState.NewId();
            _state.PayTokens[token] = payToken;
            return Answer("0061", "Pay Token Registered", new XElement("R3", $"{Request.Scheme}://{Request.Host}/hpp/{token}"));
        }

        private XElement DccQuery(XElement r)
        {
            CheckVendor(r, "R2");
            long amount = CheckAmount(r, "R3");
            string merchantCurrency = Field(r, "R1") ?? "";
            if (!_state.DccRates.ContainsKey(merchantCurrency))
                throw new Refusal("9001", "Unknown merchant currency.");
            string number = Field(r, "R4") ?? "";
            if (!_state.Cards.TryGetValue(number, out Card card))
                throw new Refusal("9002", "No currency is known for this card.");
            if (card.Currency == merchantCurrency)
                throw new Refusal("9003", "The card's currency is the merchant's currency.");

            string token = GatewayState.NewId();
            _state.DccRateTokens[token] = new DccRate { CardNumber = number, Amount = amount };
            long cardAmount = (long)Math.Round(amount * _state.DccRates[card.Currency] / _state.DccRates[merchantCurrency]);
            return Answer("0000", "DCC Rate Offered",
                new XElement("R3", token),
                new XElement("R4", card.Currency),
                new XElement("R5", cardAmount));
        }

        private Sale AuthorisedSale(XElement r, string txCodeField)
        {
            if (!_state.Sales.TryGetValue(Field(r, txCodeField) ?? "", out Sale sale))
                throw new Refusal("4001", "Unknown TxCode.");
            if (!sale.Authorised)
                throw new Refusal("4002", "The sale is not authorised.");
            return sale;
        }

        private void CheckVendor(XElement r, string field)
        {
            if (Field(r, field) != _state.VendorID)
                throw new Refusal("1005", "The VendorID is not the merchant account's.");
        }

        private static long CheckAmount(XElement r, string field)
        {
            string text = Field(r, field) ?? "";
            if (!text.All(char.IsDigit) || !long.TryParse(text, out long amount) || amount <= 0)
                throw new Refusal("1006", "The amount must be a whole number of minor units above 0.");
            return amount;
        }

        private static string Field(XElement r, string name) => r.Element(name)?.Value.Trim();

        private static XElement Answer(string code, string text, params XElement[] more) =>
            new XElement("R", new XElement("R1", code), new XElement("R2", text), more);
    }
}
