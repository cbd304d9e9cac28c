/*
 * Exception the payment handler throws when the terminal returns no response.
 */
using System;

namespace TORMEVEL.Integrations.Adyen
{
	public class AdyenPaymentHandlerException : Exception
	{
		public AdyenPaymentHandlerException(string message) : base(message) { }
	}
}
