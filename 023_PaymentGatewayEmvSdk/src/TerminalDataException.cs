using System;

namespace PaymentGateway.EmvSdk
{
    /// <summary>
    /// The terminal sent data that can't be read.
    /// </summary>
    public class TerminalDataException : Exception
    {
        public TerminalDataException(string message) : base(message)
        {
        }
    }
}
