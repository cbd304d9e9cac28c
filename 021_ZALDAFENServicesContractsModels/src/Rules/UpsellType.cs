namespace ZALDAFEN.Services.Contracts.Models.Rules
{
    /// <summary>
    /// Plus-menu or upsell product (see BaseUpsellRule.UpsellType).
    /// </summary>
    public enum UpsellType
    {
        Plusmenu,
        Upsell
    }
}
