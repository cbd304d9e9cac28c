/*
 * Order section of a receipt: the number, employee, dining preference and money values as labelled
 * pairs, plus tax breakdown and item lists. OrderCompleted is a bare DateTime without a label,
 * unlike the other scalar fields.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace TORMEVEL.Contracts.Receipts
{
	[DataContract]
	public class OrderInfo
	{
		[DataMember]
		public NamedInt OrderNumber { get; set; }

		[DataMember]
		public NamedString Employee { get; set; }

		[DataMember]
		public NamedOrderType DiningPreference { get; set; }

		[DataMember]
		public NamedDouble OrderValue { get; set; }

	    [DataMember]
	    public NamedDouble TaxRate { get; set; }

	    [DataMember]
	    public NamedDouble TaxAmount { get; set; }

	    [DataMember]
	    public NamedDouble NetAmount { get; set; }

	    [DataMember]
	    public List<TaxItem> TaxItems { get; set; }

        [DataMember]
		public DateTime OrderCompleted { get; set; }

		[DataMember]
		public List<OrderItem> OrderItems { get; set; }
    }
}
