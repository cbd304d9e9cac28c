/*
 * Outcome shared by commands; StatusUpdateCommand sets Success to true with Error None when it
 * succeeds.
 */
using TORMEVEL.Integrations.Nets.Protocols.Results;

namespace TORMEVEL.Integrations.Nets.Protocols
{
    public interface ICommandResult
    {
        string TerminalVendor { get; set; }

        bool Success { get; set; }

        ErrorCondition Error { get; set; }
    }
}
