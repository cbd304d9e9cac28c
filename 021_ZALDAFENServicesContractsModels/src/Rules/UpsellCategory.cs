/*
 * Turns a category upsell rule into a Cron with one "upsellcategory" action: sorted category,
 * product and upsell category ids, then the upsell type, the limitation group and the limit.
 */
namespace ZALDAFEN.Services.Contracts.Models.Rules
{
    using System.Collections.Generic;
    using System.Linq;

    public class UpsellCategory : BaseUpsellRule, IBaseProductRule, IBaseCategoryRule
    {
        public List<int> UpsellCategoryIds { get; set; }
        public List<int> CategoryIds { get; set; }
        public List<int> ProductIds { get; set; }

        /// <summary>
        /// All three lists start empty so AsCron can sort them. In the action, UpsellCategoryIds
        /// comes third, after CategoryIds and ProductIds, whatever their declaration order.
        /// </summary>
        public UpsellCategory()
        {
            CategoryIds = new List<int>();
            ProductIds = new List<int>();
            UpsellCategoryIds = new List<int>();
        }

        public override Cron AsCron()
        {
            var dto = base.AsCron();
            dto.Actions = new object[]
            {
                new object[]
                {
                    "upsellcategory",
                    ArrayAsDynamic(CategoryIds.OrderBy(x => x).ToArray(), ","),
                    ArrayAsDynamic(ProductIds.OrderBy(x => x).ToArray(), ","),
                    ArrayAsDynamic(UpsellCategoryIds.OrderBy(x => x).ToArray(), ","),
                    UpsellType.ToString(), LimitationGroup.ToString(), MaxLimit
                }
            };

            return dto;
        }
    }
}
