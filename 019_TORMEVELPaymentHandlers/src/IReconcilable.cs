/*
 * Lets a component run a reconciliation and report a boolean result.
 */
namespace TORMEVEL.PaymentHandlers
{
    public interface IReconcilable
    {
        bool PerformReconciliation();
    }
}
