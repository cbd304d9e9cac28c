/*
 * Takes the Cron built by the base category rule and replaces its actions with one "categoryHide"
 * action over the category ids, each boxed as an object.
 */
using System.Linq;

namespace ZALDAFEN.Services.Contracts.Models.Rules
{
    public class DisableCategory : BaseCategoryRule
    {
        public override Cron AsCron()
        {
            var dto = base.AsCron();
            dto.Actions = new object[]
            {
                CombinedArrayAsDynamic("categoryHide", CategoryIds.Cast<object>().ToArray())
            };

            return dto;
        }
    }
}
