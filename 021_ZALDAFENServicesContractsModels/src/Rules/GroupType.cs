namespace ZALDAFEN.Services.Contracts.Models.Rules
{
    /// <summary>
    /// How often one customer may use the same upsell (see BaseUpsellRule.LimitationGroup).
    /// </summary>
    public enum GroupType
    {
        First,
        Only
    }
}
