using System;

namespace PaymentGateway.EmvSdk
{
    /// <summary>
    /// A message to the terminal failed after its retries.
    /// </summary>
    public class TerminalCommunicationException : Exception
    {
        public TerminalCommunicationException(string message) : base(message)
        {
        }
    }
}
