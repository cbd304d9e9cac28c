/*
 * Rule with no fields of its own; GenerateCronTime always gives it a store field of "*".
 */
using ZALDAFEN.Services.Contracts.Models.Orders;

namespace ZALDAFEN.Services.Contracts.Models.Rules
{
    public class BaseStoreRule : BaseRule
    {
        public BaseStoreRule()
        {
            
        }

        
    }


}
