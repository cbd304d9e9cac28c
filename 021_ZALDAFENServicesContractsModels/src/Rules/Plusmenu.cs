/*
 * Turns an upsell rule with two source and destination product sets into a Cron. Its single action
 * is a "plusmenu" array of sorted id lists, followed by the upsell type, the limitation group and
 * the limit.
 */
namespace ZALDAFEN.Services.Contracts.Models.Rules
{
    using System.Collections.Generic;
    using System.Linq;

    public class Plusmenu : BaseUpsellRule, IBaseProductRule, IBaseCategoryRule
    {
        public List<int> ProductIds { get; set; }
        public List<int> CategoryIds { get; set; }
        public List<int> UpsellProductSource1 { get; set; }
        public List<int> UpsellProductSource2 { get; set; }
        public List<int> UpsellProductDestination1 { get; set; }
        public List<int> UpsellProductDestination2 { get; set; }

        /// <summary>
        /// All six lists start empty so AsCron can sort them; setting one to null would make
        /// OrderBy throw there.
        /// </summary>
        public Plusmenu()
        {
            ProductIds = new List<int>();
            CategoryIds = new List<int>();
            UpsellProductSource1 = new List<int>();
            UpsellProductSource2 = new List<int>();
            UpsellProductDestination1 = new List<int>();
            UpsellProductDestination2 = new List<int>();
        }

        public override Cron AsCron()
        {
            var dto = base.AsCron();
            // The field order is fixed: tag, categories, products, source 1, destination 1, source
            // 2, destination 2, then type, group and limit. Each list is sorted ascending first,
            // so {9, 2} is passed to ArrayAsDynamic as [2, 9] with ",".
            dto.Actions = new object[]
            {
                new object[]
                {
                    "plusmenu",
                    ArrayAsDynamic(CategoryIds.OrderBy(x => x).ToArray(), ","),
                    ArrayAsDynamic(ProductIds.OrderBy(x => x).ToArray(), ","),
                    ArrayAsDynamic(UpsellProductSource1.OrderBy(x => x).ToArray(), ","),
                    ArrayAsDynamic(UpsellProductDestination1.OrderBy(x => x).ToArray(), ","),
                    ArrayAsDynamic(UpsellProductSource2.OrderBy(x => x).ToArray(), ","),
                    ArrayAsDynamic(UpsellProductDestination2.OrderBy(x => x).ToArray(), ","),
                    UpsellType.ToString(), LimitationGroup.ToString(), MaxLimit,
                }
            };

            return dto;
        }
    }
}
