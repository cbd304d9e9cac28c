/*
 * Running price total across receipt lines, kept as long gross and net amounts plus VAT per type.
 * Both + operators return a new object and merge VAT entries by VatType; a null right operand
 * returns the left one unchanged. EmptyPrice is a zero starting point for summing.
 */
using System.Collections.Generic;
using System.Linq;

namespace ZALDAFEN.Services.Core.Order.Receipts
{
	public class OrderReceiptMultipleOrderLinePrice
	{
		public long Gross { get; set; }
		public long Net { get; set; }
		public OrderReceiptVat[] Vat { get; set; }

		/// <summary>
		/// The left operand must be non-null; only a null right side is tolerated.
		/// </summary>
		public static OrderReceiptMultipleOrderLinePrice operator +(OrderReceiptMultipleOrderLinePrice price1, OrderReceiptOrderLinePrice price2)
		{
			if (price2 == null)
			{
				return price1;
			}
			return new OrderReceiptMultipleOrderLinePrice
			{
				Gross = price1.Gross + price2.Gross,
				Net = price1.Net + price2.Net,
				Vat = CombineVat(price1.Vat, price2.Vat)
			};
		}

		public static OrderReceiptMultipleOrderLinePrice operator +(OrderReceiptMultipleOrderLinePrice price1, OrderReceiptMultipleOrderLinePrice price2)
		{
			if (price2 == null)
			{
				return price1;
			}
			return new OrderReceiptMultipleOrderLinePrice
			{
				Gross = price1.Gross + price2.Gross,
				Net = price1.Net + price2.Net,
				Vat = CombineVat(price1.Vat, price2.Vat)
			};
		}

		/// <summary>
		/// Matching VatType entries are summed and new types appended: [A:10, B:5] plus [A:3, C:2]
		/// gives [A:13, B:5, C:2]. If either side is null or empty, a copy of the other is
		/// returned.
		/// </summary>
		private static OrderReceiptVat[] CombineVat(OrderReceiptVat[] vat1, OrderReceiptVat[] vat2)
		{
			if (vat1 == null || !vat1.Any())
			{
				return (OrderReceiptVat[])vat2?.Clone() ?? new OrderReceiptVat[0];
			}
			if (vat2 == null || !vat2.Any())
			{
				return (OrderReceiptVat[])vat1.Clone();
			}
			List<OrderReceiptVat> newVat = vat1.ToList();
			foreach (OrderReceiptVat orderReceiptVat in vat2)
			{
				OrderReceiptVat vatToAdd = orderReceiptVat;
				int vatIndex = newVat.FindIndex(v => v.VatType == vatToAdd.VatType);
				if (vatIndex == -1)
				{
					newVat.Add(new OrderReceiptVat
					{
						VatType = vatToAdd.VatType,
						Amount = vatToAdd.Amount
					});
				}
				else
				{
					newVat[vatIndex] = new OrderReceiptVat
					{
						VatType = vatToAdd.VatType,
						Amount = newVat[vatIndex].Amount + vatToAdd.Amount
					};
				}
			}
			return newVat.ToArray();
		}

		/// <summary>
		/// Adds a single line's VAT to the entry with the same VatType, or appends it when no entry
		/// matches.
		/// </summary>
		private static OrderReceiptVat[] CombineVat(OrderReceiptVat[] vat1, OrderReceiptVat vat2)
		{
			if (vat1 == null || !vat1.Any())
			{
				return (new[] { vat2 });
			}
			if (vat1.Any(v => v.VatType == vat2.VatType))
			{
				return vat1.Select(v =>
					v.VatType == vat2.VatType ?
						new OrderReceiptVat
						{
							VatType = v.VatType,
							Amount = v.Amount + vat2.Amount
						} : v
				).ToArray();
			}
			return vat1.Concat(new[] { vat2 }).ToArray();
		}

		public static readonly OrderReceiptMultipleOrderLinePrice EmptyPrice = new OrderReceiptMultipleOrderLinePrice
		{
			Gross = 0,
			Net = 0,
			Vat = new OrderReceiptVat[0]
		};
	}
}
