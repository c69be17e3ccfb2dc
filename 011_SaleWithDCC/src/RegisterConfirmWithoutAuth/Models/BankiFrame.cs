/*
 * Holds three independently settable string values in a plain data object with no behavior.
 */
namespace RegisterConfirmWithoutAuth.Models
{
    public class BankiFrame
    {
        public string ACSURL { get; set; }
        public string PAReq { get; set; }
        public string MD { get; set; }
    }
}
