/*
 * One receipt line with quantity, name, value and a labelled tax rate; SubItems holds nested
 * OrderSubItem entries and stays null unless assigned.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace TORMEVEL.Contracts.Receipts
{
	[DataContract]
	public class OrderItem
	{
        [DataMember]
        public int Quantity { get; set; }
		[DataMember]
		public string Name { get; set; }

		[DataMember]
		public double Value { get; set; }

		[DataMember]
		public NamedDouble TaxRate { get; set; }
		[DataMember]
		public List<OrderSubItem> SubItems { get; set; }
	}
}
