/*
 * Classifies an ErrorCondition for PaymentTerminal.SetStatusByResult: IsError decides whether the
 * terminal is marked offline, and IsFatal whether it is marked as in fatal error. Every fatal
 * condition is also an error. Timeout, NotAllowed, NotFound and UnreachableHost are errors but not
 * fatal.
 */
namespace TORMEVEL.Integrations.Nets.Protocols.Results
{
    public static class ErrorConditionExtensions
    {
        public static bool IsError(this ErrorCondition error)
        {
            switch (error)
            {
                case ErrorCondition.Undefined:
                case ErrorCondition.Timeout:        
                case ErrorCondition.DeviceOut:
                case ErrorCondition.MessageFormat:
                case ErrorCondition.NotAllowed:
                case ErrorCondition.NotFound:
                case ErrorCondition.UnavailableDevice:
                case ErrorCondition.UnreachableHost:
                    return true;
                // Conditions not listed, such as Busy, InProgress and InsertedCard, count as no
                // error, so a failed result with them leaves the terminal online.
                default:
                    return false;
            }
        }

        public static bool IsFatal(this ErrorCondition error)
        {
            switch (error)
            {
                case ErrorCondition.Undefined:
                case ErrorCondition.DeviceOut:
                case ErrorCondition.MessageFormat:
                case ErrorCondition.UnavailableDevice:
                    return true;
                default:
                    return false;
            }
        }
    }
}
