/*
 * Turns an upsell rule into a Cron with one "upsell" action: sorted category, product and upsell
 * product ids, then the upsell type, the limitation group and the limit.
 */
namespace ZALDAFEN.Services.Contracts.Models.Rules
{
    using System.Collections.Generic;
    using System.Linq;

    public class Upsell : BaseUpsellRule, IBaseProductRule, IBaseCategoryRule
    {
        public List<int> ProductIds { get; set; }
        public List<int> CategoryIds { get; set; }

        public Upsell()
        {
            // Also initializes the inherited UpsellProductIds, which AsCron sorts along with the
            // two lists declared here.
            UpsellProductIds = new List<int>();
            ProductIds = new List<int>();
            CategoryIds = new List<int>();
        }

        public override Cron AsCron()
        {
            var dto = base.AsCron();
            // Sorting makes the output independent of insertion order; for example, {5, 1} becomes
            // [1, 5].
            dto.Actions = new object[]
            {
                new object[]
                {
                    "upsell",
                    ArrayAsDynamic(CategoryIds.OrderBy(x => x).ToArray(), ","),
                    ArrayAsDynamic(ProductIds.OrderBy(x => x).ToArray(), ","),
                    ArrayAsDynamic(UpsellProductIds.OrderBy(x => x).ToArray(), ","),
                    UpsellType.ToString(), LimitationGroup.ToString(), MaxLimit
                }
            };

            return dto;
        }
    }
}
