/*
 * Takes the Cron from the base store rule and replaces its actions with a single "storeShow"
 * action over the store ids, boxed as objects.
 */
namespace ZALDAFEN.Services.Contracts.Models.Rules
{
    using System.Linq;

    public class EnableStore : BaseStoreRule
    {
        public override Cron AsCron()
        {
            var dto = base.AsCron();
            dto.Actions = new object[]
            {
                CombinedArrayAsDynamic("storeShow", StoreIds.Cast<object>().ToArray())
            };

            return dto;
        }
    }
}
