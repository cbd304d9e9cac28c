namespace ZALDAFEN.Services.Contracts.Models.Products
{
    /// <summary>
    /// A product as an order holds it.
    /// </summary>
    public interface IBaseProduct : IMenuItem
    {
    }
}
