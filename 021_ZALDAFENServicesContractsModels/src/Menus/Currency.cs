/*
 * Plain, settable description of a currency and how amounts in it are formatted, including whether
 * the symbol goes before or after the number.
 */
namespace ZALDAFEN.Services.Contracts.Models.Menus
{
	public class Currency
	{
		public string BaseCulture { get; set; }
		public string CurrencyFormat { get; set; }
		public string CurrencyIsoCode { get; set; }
		public string CurrencyName { get; set; }
		public string CurrencySymbol { get; set; }
		public bool IsCurrencySymbolAfter { get; set; }
	}
}
