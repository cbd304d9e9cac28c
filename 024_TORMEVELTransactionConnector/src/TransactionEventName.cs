/*
 * Lists the Name strings of event messages built by TransactionEventFactory; each value equals its
 * identifier, and these strings are the text listeners receive, so changing one changes the
 * messages on the wire. Being const, they are compiled into any code that uses them, which must be
 * rebuilt after a change.
 */
namespace TORMEVEL.TransactionConnector
{
    public static class TransactionEventName
    {
        /// <summary>
        /// Constants are ordered alphabetically.
        /// </summary>
        public const string BackupReceiptPrintingCompleted = "BackupReceiptPrintingCompleted";

        public const string BackupReceiptPrintingFailed = "BackupReceiptPrintingFailed";

        public const string BackupReceiptPrintingStarted = "BackupReceiptPrintingStarted";

        public const string CardInserted = "CardInserted";

        public const string CardRequested = "CardRequested";

        public const string CardRemovalCompleted = "CardRemovalCompleted";

        public const string CardRemovalRequested = "CardRemovalRequested";

        public const string FailedTransactionReceiptPrintingCompleted = "FailedTransactionReceiptPrintingCompleted";

        public const string FailedTransactionReceiptPrintingFailed = "FailedTransactionReceiptPrintingFailed";

        public const string FailedTransactionReceiptPrintingStarted = "FailedTransactionReceiptPrintingStarted";

        public const string OrderPlacementCompleted = "OrderPlacementCompleted";

        /// <summary>
        /// Although it sits among the events, this name is also sent with Type "error" by
        /// TransactionErrorFactory.CreateOrderPlacementFailedPaymentAnnulFailedError;
        /// TransactionErrorName has no matching constant.
        /// </summary>
        public const string OrderPlacementFailedPaymentAnnulFailed = "OrderPlacementFailedPaymentAnnulFailed";

        public const string PaymentConfirmationCompleted = "PaymentConfirmationCompleted";

        public const string PaymentMethodSelected = "PaymentMethodSelected";

        public const string PaymentReservationCompleted = "PaymentReservationCompleted";

        public const string PaymentReservationStarted = "PaymentReservationStarted";

        public const string PinEntryStarted = "PinEntryStarted";

        public const string ReceiptPrintingCompleted = "ReceiptPrintingCompleted";

        public const string ReceiptPrintingFailed = "ReceiptPrintingFailed";

        public const string ReceiptPrintingStarted = "ReceiptPrintingStarted";

        public const string TransactionCompleted = "TransactionCompleted";
    }
}
