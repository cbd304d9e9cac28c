/*
 * Result of a manual reconciliation; it adds no fields to the shared command result.
 */
namespace TORMEVEL.Integrations.WestPay.Protocols.Results
{
    public class ReconciliationResult : CommandResult<ReconciliationResult>, ICommandResult
    {
    }
}
