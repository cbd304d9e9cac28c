/*
 * Result of a manual reconciliation; it adds nothing to the shared CommandResult fields.
 */
namespace TORMEVEL.Integrations.Nets.Protocols.Results
{
    public class ReconciliationResult : CommandResult<ReconciliationResult>, ICommandResult
    {
    }
}
