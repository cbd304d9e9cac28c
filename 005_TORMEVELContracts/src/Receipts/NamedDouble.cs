/*
 * Labelled double, used in OrderInfo for order totals, tax rates and amounts.
 */
using System.Runtime.Serialization;

namespace TORMEVEL.Contracts.Receipts
{
	[DataContract]
	public class NamedDouble : INamedValue<double>
	{
        [DataMember]
		public string Name { get; set; }

		[DataMember]
		public double Value { get; set; }
	}
}
