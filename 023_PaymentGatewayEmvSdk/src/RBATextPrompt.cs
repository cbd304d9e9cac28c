/*
 * Groups short compile-time constants. Because they are const, their values are copied into any
 * code that uses them when that code is compiled.
 */
namespace PaymentGateway.EmvSdk
{
    internal class RBATextPrompt
    {
        public const short CardNotAccepted = 0x19;
        public const short FallBackRemoveCard = 0x177;
        public const short InsertCard = 100;
        public const short InsertIntoChipReader = 0x132;
        public const short PleaseSign = 0xa5;
    }
}
