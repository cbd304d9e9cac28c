/*
 * Common result shape: terminal vendor, a success flag and a mapped error condition.
 */
using TORMEVEL.Integrations.WestPay.Protocols.Results;

namespace TORMEVEL.Integrations.WestPay.Protocols
{
    public interface ICommandResult
    {
        public string TerminalVendor { get; set; }
        
        public bool Success { get; set; }
        
        public ErrorCondition Error { get; set; }
    }
}
