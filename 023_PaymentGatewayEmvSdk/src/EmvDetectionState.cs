/*
 * Explicit values 0 to 6 fix each member, so the order the lines appear in changes nothing.
 */
namespace PaymentGateway.EmvSdk
{
    public enum EmvDetectionState
    {
        EmvBlocked = 1,
        EmvFallBackAllowed = 4,
        EmvInsertedDetected = 2,
        EmvUnknown = 0,
        FallBackDisabled = 5,
        NotEmv = 3,
        ServiceCodePreviouslyDetected = 6
    }
}
