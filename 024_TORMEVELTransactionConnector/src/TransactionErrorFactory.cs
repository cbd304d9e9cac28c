/*
 * Builds error messages as anonymous objects carrying Type "error" and a Name. Once serialized to
 * JSON, as TransactionSocketConnector.Send does, CreateBasicError("X") becomes
 * {"Type":"error","Name":"X"}. Each other Create method fixes the name to one constant.
 */
namespace TORMEVEL.TransactionConnector
{
    public static class TransactionErrorFactory
    {
        /// <summary>
        /// errorName is passed through unchecked, so any string, or null, becomes the Name.
        /// </summary>
        public static object CreateBasicError(string errorName) => new { Type = "error", Name = errorName, };

        public static object CreateCardInsertionTimedOutError() => CreateBasicError(TransactionErrorName.CardInsertionTimedOut);

        public static object CreatePinEntryTimedOutError() => CreateBasicError(TransactionErrorName.PinEntryTimedOut);

        public static object CreatePaymentReservationFailedError() => CreateBasicError(TransactionErrorName.PaymentReservationFailed);

        public static object CreateOrderPlacementFailedError() => CreateBasicError(TransactionErrorName.OrderPlacementFailed);

        public static object CreateUserRequestedTransactionAbortError() => CreateBasicError(TransactionErrorName.UserRequestedTransactionAbort);

        public static object CreateOrderPlacementFailedPaymentAnnulFailedError() => CreateBasicError(TransactionEventName.OrderPlacementFailedPaymentAnnulFailed);

        public static object CreateGenericErrorError() => CreateBasicError(TransactionErrorName.GenericError);
    }
}
