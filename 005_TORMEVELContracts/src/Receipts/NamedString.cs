/*
 * Labelled string, the base for NamedOrderType and each card-payment field.
 */
using System.Runtime.Serialization;

namespace TORMEVEL.Contracts.Receipts
{
    [DataContract]
	public class NamedString : INamedValue<string>
	{
        [DataMember]
		public string Name { get; set; }

		[DataMember]
		public string Value { get; set; }
	}
}
