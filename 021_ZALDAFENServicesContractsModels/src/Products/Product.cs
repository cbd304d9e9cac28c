using System.Runtime.Serialization;

namespace ZALDAFEN.Services.Contracts.Models.Products
{
    /// <summary>
    /// Menu-Product model
    /// </summary>
    [DataContract]
    public class Product : BaseProduct
    {
    }
}
