using System;

namespace PaymentGateway.EmvSdk
{
    /// <summary>
    /// Data from the payment gateway (e.g. EMV tags) can't be read.
    /// </summary>
    public class GatewayDataException : Exception
    {
        public GatewayDataException(string message) : base(message)
        {
        }
    }
}
