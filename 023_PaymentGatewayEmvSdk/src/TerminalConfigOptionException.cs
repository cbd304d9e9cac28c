using System;

namespace PaymentGateway.EmvSdk
{
    /// <summary>
    /// The terminal refused a configuration change, or isn't configured for the request.
    /// </summary>
    public class TerminalConfigOptionException : Exception
    {
        public TerminalConfigOptionException(string message) : base(message)
        {
        }
    }
}
