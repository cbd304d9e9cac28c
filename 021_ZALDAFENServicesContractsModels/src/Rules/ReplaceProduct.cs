/*
 * Hides the rule's products and shows the single replacement product, as two actions in that order
 * on the base rule's Cron; ToString appends the replacement id.
 */
namespace ZALDAFEN.Services.Contracts.Models.Rules
{
    using System.Linq;

    public class ReplaceProduct : BaseProductRule
    {
        public int ReplacementId { get; set; }

        public override Cron AsCron()
        {
            var dto = base.AsCron();
            dto.Actions = new object[]
            {
                CombinedArrayAsDynamic("productHide", ProductIds.Cast<object>().ToArray()),
                CombinedArrayAsDynamic("productShow", new object[] { ReplacementId})
            };

            return dto;
        }

        public override string ToString()
        {
            return $"{base.ToString()}, ReplacementId: {ReplacementId}";
        }
    }
}
