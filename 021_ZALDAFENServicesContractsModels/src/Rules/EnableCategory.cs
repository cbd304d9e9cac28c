/*
 * Takes the base category rule's Cron and replaces its actions with a single "categoryShow" action
 * over the category ids, boxed as objects.
 */
namespace ZALDAFEN.Services.Contracts.Models.Rules
{
    using System.Linq;

    public class EnableCategory : BaseCategoryRule
    {
        public override Cron AsCron()
        {
            var dto = base.AsCron();
            dto.Actions = new object[]
            {
                CombinedArrayAsDynamic("categoryShow", CategoryIds.Cast<object>().ToArray())
            };

            return dto;
        }
    }
}
