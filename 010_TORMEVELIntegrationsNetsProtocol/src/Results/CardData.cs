/*
 * Card issuer, masked PAN and entry mode attached to payment and reservation results.
 */
namespace TORMEVEL.Integrations.Nets.Protocols.Results
{
    public class CardData
    {
        public string Issuer { get; set; }
        public string MaskedPan { get; set; }

        public CardEntryMode CardEntryMode { get; set; }
    }
}
