/*
 * Defines two exceptions for failed transactions that carry a result code, error text and,
 * optionally, a reservation result. ChipDnaPaymentHandler throws TransactionNotApprovedException
 * when a response's result is not APPROVED.
 */
using System;

namespace TORMEVEL.PaymentHandlers
{
	/// <summary>
	/// Of the two exceptions, only this one is marked Serializable.
	/// </summary>
	[Serializable]
	public class TransactionCanceledException : Exception
	{
		public string TransactionResult { get; private set; }

		public string TransactionError { get; private set; }

		public PaymentReservationResult TransactionPaymentResult { get; private set; }

		public TransactionCanceledException(string transactionResult, string transactionError, PaymentReservationResult transactionPaymentResult)
		{
			this.TransactionResult = transactionResult;
			this.TransactionError = transactionError;
			this.TransactionPaymentResult = transactionPaymentResult;
		}
	}

	public class TransactionNotApprovedException : Exception
	{
		public string TransactionResult { get; private set; }

		public string TransactionError { get; private set; }

		public PaymentReservationResult TransactionPaymentResult { get; private set; }

		/// <summary>
		/// Leaves TransactionPaymentResult null; this overload is used for declined reservations,
		/// where no card details are returned.
		/// </summary>
		public TransactionNotApprovedException(string transactionResult, string transactionError)
		{
			this.TransactionResult = transactionResult;
			this.TransactionError = transactionError;
			this.TransactionPaymentResult = null;
		}

		public TransactionNotApprovedException(string transactionResult, string transactionError, PaymentReservationResult transactionPaymentResult)
		{
			this.TransactionResult = transactionResult;
			this.TransactionError = transactionError;
			this.TransactionPaymentResult = transactionPaymentResult;
		}
	}
}
