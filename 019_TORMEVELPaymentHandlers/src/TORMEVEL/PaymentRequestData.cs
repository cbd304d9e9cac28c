/*
 * Holds a payment amount, which must be positive when constructed and cannot change afterwards.
 */
using System;

namespace TORMEVEL
{
	public class PaymentRequestData
	{
		public PaymentRequestData(decimal amount)
		{
			if (amount <= 0)
			{
				throw new ArgumentException("Amount must be specified and must be a positive number", "amount");
			}

			Amount = amount;
		}

		public decimal Amount { get; private set; }
		
		public string menuType { get; set; }
	}
}
