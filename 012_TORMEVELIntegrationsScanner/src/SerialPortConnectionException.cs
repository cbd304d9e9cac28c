/*
 * Exception the scanner classes throw on port open, closed-port and lock failures.
 */
using System;

namespace TORMEVEL.Integrations.Scanner
{
    public class SerialPortConnectionException : Exception
    {
        public SerialPortConnectionException(string message)
            : base(message)
        {
        }
    }
}
