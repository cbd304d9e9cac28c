/*
 * Order reference map whose keys ignore case, except when built from another dictionary, where the
 * default case-sensitive comparer applies.
 */
using System.Collections.Generic;

namespace ZALDAFEN.Services.Contracts.Models.Orders
{
	public class OrderRefDictionary : Dictionary<string, string>
	{
		public OrderRefDictionary() : base(System.StringComparer.OrdinalIgnoreCase)
		{
		}

		public OrderRefDictionary(IDictionary<string, string> dictionary) : base(dictionary)
		{
		}
	}
}
