/*
 * Plain holder for three strings that BankiFrameController fills from session keys R3 to R5.
 */
namespace SaleWithPreAuth.Models
{
    public class BankiFrame
    {
        public string ACSURL { get; set; }
        public string PAReq { get; set; }
        public string MD { get; set; }
    }
}
