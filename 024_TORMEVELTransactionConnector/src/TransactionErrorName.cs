/*
 * Names used by TransactionErrorFactory for error messages; each value matches its identifier. As
 * const values they are copied into callers at compile time.
 */
namespace TORMEVEL.TransactionConnector
{
    public static class TransactionErrorName
    {
        public const string CardInsertionTimedOut = "CardInsertionTimedOut";

        public const string PinEntryTimedOut = "PinEntryTimedOut";

        public const string PaymentReservationFailed = "PaymentReservationFailed";

        public const string OrderPlacementFailed = "OrderPlacementFailed";

        public const string UserRequestedTransactionAbort = "UserRequestedTransactionAbort";

        public const string GenericError = "GenericError";

    }
}
