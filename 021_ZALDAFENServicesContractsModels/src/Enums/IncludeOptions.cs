namespace ZALDAFEN.Services.Contracts.Models.Enums
{
    /// <summary>
    /// Whether a rule's StoreIds are the stores it applies to, or the stores it leaves out.
    /// </summary>
    public enum IncludeOptions
    {
        Include,
        IncludeAllBut
    }
}
