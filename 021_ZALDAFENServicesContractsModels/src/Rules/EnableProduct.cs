/*
 * Takes the base product rule's Cron and overwrites its actions with one "productShow" action over
 * the product ids, each boxed as an object.
 */
namespace ZALDAFEN.Services.Contracts.Models.Rules
{
    using System.Linq;

    public class EnableProduct : BaseProductRule
    {
        public override Cron AsCron()
        {
            var dto = base.AsCron();
            dto.Actions = new object[]
            {
                CombinedArrayAsDynamic("productShow", ProductIds.Cast<object>().ToArray())
            };

            return dto;
        }
    }
}
