/*
 * Settings read by WestPaymentTerminal: the currency for payment requests, the login fields, the
 * timestamp override switch and the card issuer mapper.
 */
namespace TORMEVEL.Integrations.WestPay.Protocols.Epas
{
    public class WestPaymentTerminalConfiguration
    {
        public string TerminalAddress { get; set; }

        public string Ppl { get; set; }

        public string Spdh { get; set; }

        public string Currency { get; set; }

        public string CultureCode { get; set; }

        public string Tid { get; set; }

        public bool OverrideTransactionTimestamp { get; set; }

        public CardIssuerMapper CardIssuerMapper { get; set; }
    }
}
