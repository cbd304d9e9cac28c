/*
 * NamedString that also carries an OrderType, used for dining preference.
 */
using System.Runtime.Serialization;

namespace TORMEVEL.Contracts.Receipts
{
	[DataContract]
	public class NamedOrderType : NamedString
	{
		[DataMember]
		public OrderType Type { get; set; }
	}
}
