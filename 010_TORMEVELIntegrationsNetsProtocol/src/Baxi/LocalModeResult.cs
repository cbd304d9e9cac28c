/*
 * Local-mode result codes. StatusUpdateCommand requires AdminSuccess and treats Unknown (99) as
 * lost communication.
 */
namespace TORMEVEL.Integrations.Nets.Protocols.Baxi
{
    public enum LocalModeResult
    {
        FinancialSuccess,
        AdminSuccess,
        Rejected,
        LoyaltySuccess,
        Unknown = 99
    }
}
