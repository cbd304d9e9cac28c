/*
 * Exception type for West Pay payment handler errors, carrying only a message.
 */
using System;
using TORMEVEL.PaymentHandlers;

namespace TORMEVEL.Integrations.WestPay
{
    public class WestPaymentHandlerException : Exception
    {
        public WestPaymentHandlerException(string message) : base(message)
        {
        }
    }
}
