/*
 * Holds the card details reported for a transaction: issuer name, masked card number and entry
 * mode.
 */
namespace TORMEVEL.Integrations.WestPay.Protocols.Results
{
    public class CardData
    {
        public string Issuer { get; set; }
        public string MaskedPan { get; set; }
        public CardEntryMode CardEntryMode { get; set; }
    }
}
