/*
 * Maps an EpasErrorCondition to the ErrorCondition with the same name, matched case-insensitively,
 * and returns ErrorCondition.Undefined when parsing fails.
 */
using System;
using TORMEVEL.Integrations.WestPay.Protocols.Results;

namespace TORMEVEL.Integrations.WestPay.Protocols.Epas.Messaging
{
    static class EpasErrorConditionExtensions
    {
        public static ErrorCondition AsErrorCondition(this EpasErrorCondition error)
        {
            return !Enum.TryParse(error.ToString(), true, out ErrorCondition result) ? ErrorCondition.Undefined : result;
        }
    }
}
