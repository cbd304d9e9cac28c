using System;

namespace PaymentGateway.EmvSdk
{
    /// <summary>
    /// The terminal model can't do what was asked.
    /// </summary>
    public class TerminalCapabilityException : Exception
    {
        public TerminalCapabilityException(string message) : base(message)
        {
        }
    }
}
