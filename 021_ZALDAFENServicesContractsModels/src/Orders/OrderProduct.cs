/*
 * Tree node of an ordered product: a product id with its child products.
 */
namespace ZALDAFEN.Services.Contracts.Models.Orders
{
	public class OrderProduct : IOrderProduct
	{
		public int ProductId { get; set; }
		public IOrderProduct[] Children { get; set; }
	}
}
