/*
 * Product reference map for receipt lines; keys ignore case unless the map is built from another
 * dictionary, which uses the default comparer.
 */
using System.Collections.Generic;

namespace ZALDAFEN.Services.Core.Order.Receipts
{
	public class ReceiptProductRefDictionary : Dictionary<string, string>
	{
		public ReceiptProductRefDictionary() : base(System.StringComparer.OrdinalIgnoreCase) { }
		public ReceiptProductRefDictionary(IDictionary<string, string> dictionary) : base(dictionary) { }

	}
}
