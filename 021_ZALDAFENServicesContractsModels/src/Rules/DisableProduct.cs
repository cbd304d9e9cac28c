/*
 * Takes the base product rule's Cron and overwrites its actions with a single "productHide" action
 * over the product ids, boxed as objects.
 */
using System.Linq;

namespace ZALDAFEN.Services.Contracts.Models.Rules
{
    public class DisableProduct : BaseProductRule
    {
        public override Cron AsCron()
        {
            var dto = base.AsCron();
            dto.Actions = new object[]
            {
                CombinedArrayAsDynamic("productHide", ProductIds.Cast<object>().ToArray())
            };

            return dto;
        }
    }
}
