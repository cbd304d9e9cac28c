/*
 * Exception that only passes its message through to the base Exception.
 */
using System;

namespace TORMEVEL.Integrations.Planet.ThreeCXml
{
    public class ThreeCXmlMessageException : Exception
    {
        public ThreeCXmlMessageException(string message) : base(message)
        {
            
        }
    }
}
