/*
 * Defines an exception for a canceled transaction that can carry the transaction's result and
 * error strings, besides the usual message, inner-exception and serialization constructors.
 */
using System;

namespace TORMEVEL.Integrations.RENVIDEX
{
  [Serializable]
  class TransactionCanceledException : Exception
  {

    private string transactionResult = null;
    private string transactionError = null;

    public TransactionCanceledException()
    { }

    public TransactionCanceledException(string message)
        : base(message)
    { }

    /// <summary>
    /// Stores the result and error strings in private fields; the payment reservation result is not
    /// kept, and no message is passed to the base.
    /// </summary>
    public TransactionCanceledException(string transactionResult, string transactionError, PaymentHandlers.PaymentReservationResult transactionPaymentResult)
    {
      this.transactionResult = transactionResult;
      this.transactionError = transactionError;
    }

    public TransactionCanceledException(string message, Exception innerException)
        : base(message, innerException)
    { }

    protected TransactionCanceledException(
      System.Runtime.Serialization.SerializationInfo info,
      System.Runtime.Serialization.StreamingContext context)
        : base(info, context)
    { }
  }
}
