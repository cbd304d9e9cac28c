/*
 * Builds the event messages a transaction reports to socket listeners, as anonymous objects that
 * TransactionSocketConnector.Send serializes to JSON. Most events carry only Type "event" and a
 * Name taken from TransactionEventName. Two add data: a check number, or a nested description of
 * the selected payment method.
 */
namespace TORMEVEL.TransactionConnector
{
    public static class TransactionEventFactory
    {
        public static object CreateCardRemovalRequestedEvent() => CreateBasicEvent(TransactionEventName.CardRemovalRequested);

        public static object CreateCardRemovalCompletedEvent() => CreateBasicEvent(TransactionEventName.CardRemovalCompleted);

        public static object CreateCardInsertedEvent() => CreateBasicEvent(TransactionEventName.CardInserted);

        public static object CreateBackupReceiptPrintingCompletedEvent() => CreateBasicEvent(TransactionEventName.BackupReceiptPrintingCompleted);

        public static object CreateBackupReceiptPrintingStartedEvent() => CreateBasicEvent(TransactionEventName.BackupReceiptPrintingStarted);

        public static object CreateCardRequestedEvent() => CreateBasicEvent(TransactionEventName.CardRequested);

        /// <summary>
        /// CheckNumber is passed through as given; with "42" the JSON is
        /// {"Type":"event","Name":"OrderPlacementCompleted","CheckNumber":"42"}. A null check
        /// number is kept and serialized as null under Newtonsoft's default settings.
        /// </summary>
        public static object CreateOrderPlacementCompletedEvent(string checkNumber) => new
        {
            Type = "event",
            Name = TransactionEventName.OrderPlacementCompleted,
            CheckNumber = checkNumber,
        };

        /// <summary>
        /// The three arguments are nested under PaymentMethodInfo rather than placed at the top
        /// level, so the inner Type holds the payment method type and does not clash with the outer
        /// Type of "event". All three strings go through unchanged.
        /// </summary>
        public static object CreatePaymentMethodSelectedEvent(string id, string type, string eventContract) => new
        {
            Type = "event",
            Name = TransactionEventName.PaymentMethodSelected,
            PaymentMethodInfo = new
            {
                Id = id,
                Type = type,
                EventContract = eventContract,
            },
        };

        public static object CreatePaymentConfirmationCompletedEvent() => CreateBasicEvent(TransactionEventName.PaymentConfirmationCompleted);

        public static object CreatePaymentReservationCompletedEvent() => CreateBasicEvent(TransactionEventName.PaymentReservationCompleted);

        public static object CreatePaymentReservationStartedEvent() => CreateBasicEvent(TransactionEventName.PaymentReservationStarted);

        public static object CreatePinEntryStartedEvent() => CreateBasicEvent(TransactionEventName.PinEntryStarted);

        public static object CreateReceiptPrintingCompletedEvent() => CreateBasicEvent(TransactionEventName.ReceiptPrintingCompleted);

        public static object CreateReceiptPrintingStartedEvent() => CreateBasicEvent(TransactionEventName.ReceiptPrintingStarted);

        public static object CreateTransactionCompletedEvent() => CreateBasicEvent(TransactionEventName.TransactionCompleted);

        public static object CreateReceiptPrintingFailedEvent() => CreateBasicEvent(TransactionEventName.ReceiptPrintingFailed);

        public static object CreateBackupReceiptPrintingFailedEvent() => CreateBasicEvent(TransactionEventName.BackupReceiptPrintingFailed);

        /// <summary>
        /// The FailedTransaction receipt events use their own names, separate from the
        /// ReceiptPrinting and BackupReceiptPrinting sets.
        /// </summary>
        public static object CreateFailedTransactionReceiptPrintingStartedEvent() => CreateBasicEvent(TransactionEventName.FailedTransactionReceiptPrintingStarted);

        public static object CreateFailedTransactionReceiptPrintingCompletedEvent() => CreateBasicEvent(TransactionEventName.FailedTransactionReceiptPrintingCompleted);

        public static object CreateFailedTransactionReceiptPrintingFailedEvent() => CreateBasicEvent(TransactionEventName.FailedTransactionReceiptPrintingFailed);

        /// <summary>
        /// Shared shape for every event without extra data; the Name is not checked against
        /// TransactionEventName, so any string is sent as given.
        /// </summary>
        private static object CreateBasicEvent(string eventName) => new
        {
            Type = "event",
            Name = eventName
        };
    }
}
