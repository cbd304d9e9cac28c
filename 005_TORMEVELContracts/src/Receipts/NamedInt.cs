/*
 * Labelled integer, which OrderInfo uses for the order number.
 */
using System.Runtime.Serialization;

namespace TORMEVEL.Contracts.Receipts
{
	[DataContract]
	public class NamedInt : INamedValue<int>
	{
        [DataMember]
		public string Name { get; set; }

		[DataMember]
		public int Value { get; set; }
	}
}
