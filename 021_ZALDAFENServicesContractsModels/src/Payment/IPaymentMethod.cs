/*
 * IPaymentMethod declares no members, so implementing it needs no code.
 */
namespace ZALDAFEN.Services.Contracts.Models.Payment
{
	public interface IPaymentMethod
	{
	}
}
