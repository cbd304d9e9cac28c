/*
 * Internal maintenance operations on the terminal: parameter update, log file extraction and log
 * level change, each bounded by a caller-given timeout.
 */
using System;
using System.Threading.Tasks;
using TORMEVEL.Integrations.WestPay.Protocols.Results;

namespace TORMEVEL.Integrations.WestPay.Protocols.Epas
{
    internal interface IWestPaymentTerminal
    {
        public Task<StatusResult> UpdateParameters(TimeSpan timeout);

        public Task<StatusResult> ExtractLogFiles(TimeSpan timeout);

        public Task<StatusResult> SetLogLevel(int logLevel, TimeSpan timeout);
    }
}
