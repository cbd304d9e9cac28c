using System.Collections.Generic;

namespace ZALDAFEN.Services.Contracts.Models.Rules
{
    /// <summary>
    /// An upsell rule with its type, limit and group behavior.
    /// </summary>
    public class BaseUpsellRule : BaseRule, IBaseUpsellRule
    {
        /// <summary>
        /// Gruppe af produkter der tilbydes
        /// </summary>
        [System.Obsolete("This shouldn't be used, this should be moved down to upsell-rule only - plusmeny and upsellcategory got their own") ]
        public List<int> UpsellProductIds { get; set; }
        /// <summary>
        /// Hvilken type er denne, plus-menu eller upsell-produkt
        /// </summary>
        public UpsellType UpsellType { get; set; }
        /// <summary>
        /// Hvor mange plus-menuer kan den enkelte kunde bruge pr basket
        /// </summary>
        public int? MaxLimit { get; set; }
        /// <summary>
        /// Kan man bruge den samme plus-meny mere end en gang (First, Only er ikke en option her)
        /// </summary>
        public GroupType LimitationGroup { get; set; }
    }
}
