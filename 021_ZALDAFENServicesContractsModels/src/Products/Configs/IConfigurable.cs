namespace ZALDAFEN.Services.Contracts.Models.Products.Configs
{
    /// <summary>
    /// A config, option, remove-config or container that a configurable product offers.
    /// </summary>
    public interface IConfigurable : IMenuItemWithRelations
    {
    }
}
