/*
 * Host, port and call timeout for the renvidex status service client; the monitors treat a zero
 * Timeout as their default.
 */
using System;

namespace TORMEVEL.Integrations.RENVIDEX
{
    public class RenvidexWSClientConfiguration
    {
        public string ServerAddress { get; set; }
        public int ServerPort { get; set; }
        public TimeSpan Timeout { get; set; }
    }
}
