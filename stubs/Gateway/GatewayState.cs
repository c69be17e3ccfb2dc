// Stand-in for the payment gateway: its data, read from appsettings.json, and its state, kept in
// memory.
using System.Security.Cryptography;

namespace Gateway
{
    public class Card
    {
        public string Number { get; set; }
        public string SecureCode { get; set; }
        public string Currency { get; set; }
        public bool Enrolled { get; set; }
    }

    public class Sale
    {
        public string TxCode { get; set; }
        public long Amount { get; set; }
        public string Currency { get; set; }
        public string CardNumber { get; set; }
        public bool Recurring { get; set; }
        public string Fields { get; set; }
        public string PaReq { get; set; }
        public string MD { get; set; }
        public bool Pending { get; set; }
        public bool Authorised { get; set; }
        public bool Cleared { get; set; }
        public long Refunded { get; set; }
    }

    public class PaRes
    {
        public string TxCode { get; set; }
        public bool Passed { get; set; }
        public bool Used { get; set; }
    }

    public class DccRate
    {
        public string CardNumber { get; set; }
        public long Amount { get; set; }
        public bool Used { get; set; }
    }

    public class PayToken
    {
        public long Amount { get; set; }
        public string SuccessfulURL { get; set; }
        public string NonSuccessfulURL { get; set; }
        public bool Paid { get; set; }
    }

    public class GatewayState
    {
        public string Username { get; }
        public string Password { get; }
        public string VendorID { get; }
        public Dictionary<string, string> Currencies { get; }
        public Dictionary<string, decimal> DccRates { get; }
        public Dictionary<string, Card> Cards { get; }

        public HashSet<string> MessageIds { get; } = new HashSet<string>();
        public Dictionary<string, Sale> Sales { get; } = new Dictionary<string, Sale>();
        public Dictionary<string, PaRes> PaResults { get; } = new Dictionary<string, PaRes>();
        public Dictionary<string, bool> RecurringBillings { get; } = new Dictionary<string, bool>();
        public HashSet<string> Tokens { get; } = new HashSet<string>();
        public Dictionary<string, PayToken> PayTokens { get; } = new Dictionary<string, PayToken>();
        public Dictionary<string, DccRate> DccRateTokens { get; } = new Dictionary<string, DccRate>();

        public GatewayState(IConfiguration configuration)
        {
            Username = configuration["Account:Username"];
            Password = configuration["Account:Password"];
            VendorID = configuration["Account:VendorID"];
            Currencies = configuration.GetSection("Currencies").Get<Dictionary<string, string>>();
            DccRates = configuration.GetSection("DccRates").Get<Dictionary<string, decimal>>();
            Cards = configuration.GetSection("Cards").Get<List<Card>>().ToDictionary(card => card.Number);
        }

        // Pay tokens, PaReq, MD, PaRes, RBIDs and rate tokens are random, so none can be guessed.
        public static string NewId() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16));

        public Sale FindPending(string paReq, string md) =>
            Sales.Values.FirstOrDefault(sale => sale.Pending && sale.PaReq == paReq && sale.MD == md);

        public static bool IsValidCardNumber(string number)
        {
            if (string.IsNullOrEmpty(number) || !number.All(char.IsDigit) || number.Length < 12 || number.Length > 19)
                return false;
            int sum = 0;
            for (int i = 0; i < number.Length; i++)
            {
                int digit = number[number.Length - 1 - i] - '0';
                if (i % 2 == 1)
                    digit = digit * 2 > 9 ? digit * 2 - 9 : digit * 2;
                sum += digit;
            }
            return sum % 10 == 0;
        }

        public static bool IsValidMonth(string month) => int.TryParse(month, out int value) && value >= 1 && value <= 12;

        public static bool IsValidCsc(string csc) =>
            csc != null && csc.Length >= 3 && csc.Length <= 4 && csc.All(char.IsDigit);

        public static bool IsUrl(string url) =>
            Uri.TryCreate(url, UriKind.Absolute, out Uri uri) && (uri.Scheme == "http" || uri.Scheme == "https");
    }
}
