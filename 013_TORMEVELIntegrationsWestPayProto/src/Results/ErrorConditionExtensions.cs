/*
 * Classifies error conditions for the terminal status: IsError picks the conditions that mark the
 * terminal offline, and IsFatal picks the ones that also count as fatal.
 */
namespace TORMEVEL.Integrations.WestPay.Protocols.Results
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
                case ErrorCondition.UnreachableHost:
                case ErrorCondition.NotAllowed:
                case ErrorCondition.NotFound:
                case ErrorCondition.UnavailableDevice:
                    return true;

                // Any condition not listed above gives false.
                default:
                    return false;
            }
        }

        /// <summary>
        /// Every condition listed here is also in IsError; Timeout, UnreachableHost, NotAllowed and
        /// NotFound are errors but not fatal.
        /// </summary>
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
