using Microsoft.Extensions.Caching.Memory;

namespace RegisterConfirmWithoutAuth.Models
{
    /// <summary>
    /// Holds the three register response values that BankiFrameController reads back from session.
    /// </summary>
    public class BankiFrame
    {
        //Declared public string variables for the returned values of the API.
        public string ACSURL { get; set; }
        public string PAReq { get; set; }
        public string MD { get; set; }
    }
}
