/*
 * Takes the base store rule's Cron and replaces its actions with one "storeHide" action over the
 * store ids, each boxed as an object.
 */
namespace ZALDAFEN.Services.Contracts.Models.Rules
{
    using System.Linq;

    public class DisableStore : BaseStoreRule
    {
        public override Cron AsCron()
        {
            var dto = base.AsCron();
            dto.Actions = new object[]
            {
                CombinedArrayAsDynamic("storeHide", StoreIds.Cast<object>().ToArray())
            };

            return dto;
        }
    }
}
