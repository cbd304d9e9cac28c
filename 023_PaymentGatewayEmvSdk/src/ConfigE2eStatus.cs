/*
 * Byte-backed enum whose values follow declaration order: NotEnabled 0, Enabled 1,
 * PartiallyEnabled 2.
 */
namespace PaymentGateway.EmvSdk
{
    public enum ConfigE2eStatus : byte
    {
        NotEnabled,
        Enabled,
        PartiallyEnabled
    }
}
