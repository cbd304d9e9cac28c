/*
 * Holds the EMV chip details of a transaction as strings: AID, TVR, TSI and response code.
 */
namespace TORMEVEL.Integrations.WestPay.Protocols.Results
{
    public class EmvData
    {
        public string Aid { get; set; }
        public string Tvr { get; set; }
        public string Tsi { get; set; }
        public string ResponseCode { get; set; }
    }
}
