/*
 * Maintenance commands; with no explicit numbers, ClearCache is 0 and RestartShell is 1.
 */
namespace TORMEVEL.Contracts.Service.Messages
{
    public enum MaintenanceAction
    {
        ClearCache,
        RestartShell
    }
}
