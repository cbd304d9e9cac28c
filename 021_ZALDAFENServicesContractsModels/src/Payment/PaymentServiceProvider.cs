/*
 * Values are numbered by order, from ChipDna 0 through PayPal 4. Inserting a member shifts the
 * later numbers.
 */
namespace ZALDAFEN.Services.Contracts.Models.Payment
{
	public enum PaymentServiceProvider
	{
		ChipDna,
		Invoice,
		NetAxept,
		PayAtPickup,
		PayPal
	}
}
