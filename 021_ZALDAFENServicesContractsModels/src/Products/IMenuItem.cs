namespace ZALDAFEN.Services.Contracts.Models.Products
{
    /// <summary>
    /// Anything a menu holds: products, configs, options and containers.
    /// </summary>
    public interface IMenuItem
    {
    }
}
