/*
 * Implements IPrintingHandler so receipts can be "printed" with no printer attached: both print
 * methods ignore their arguments, write one info log line and return a successful PrintResult.
 */
using TORMEVEL.OrderHandlers;
using System;
using TORMEVEL.TransactionConnector;
using TORMEVEL.PaymentHandlers;
using log4net;

namespace TORMEVEL.PrintingHandlers
{
    public class FakePrintingHandler : IPrintingHandler, IDisposable
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(FakePrintingHandler));

        private TransactionSocketConnector _transactionSocketConnector;
        private TransactionCancellationToken _transactionCancellationToken;

        public FakePrintingHandler(TransactionSocketConnector transactionSocketConnector, TransactionCancellationToken transactionCancellationToken)
        {
            _transactionSocketConnector = transactionSocketConnector;
            _transactionCancellationToken = transactionCancellationToken;
        }

        /// <summary>
        /// Every argument, including target and receiptType, is ignored, and the result is always
        /// Success = true, so callers never reach their print-failure path.
        /// </summary>
        public PrintResult PrintReceipt(PlaceOrderRequest placeOrderRequest, PlaceOrderResult placeOrderResult, PaymentReservationResult paymentResult, PrintingTarget target, string receiptType)
        {
            Log.Info("Fake printing... Success!");
            return new PrintResult { Success = true };
        }

        /// <summary>
        /// There is nothing to release; the empty body lets the handler be used wherever
        /// IDisposable is expected.
        /// </summary>
        public void Dispose()
        {
        }

        public PrintResult PrintTransactionReceipt(PaymentReservationResult paymentResult)
        {
            Log.Info("Fake transaction receipt printing... Success!");
            return new PrintResult { Success = true };
        }
    }
}
