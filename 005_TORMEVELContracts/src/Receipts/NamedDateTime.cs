/*
 * Labelled DateTime value implementing INamedValue, with both members serialized as data members.
 */
using System;
using System.Runtime.Serialization;

namespace TORMEVEL.Contracts.Receipts
{
    [DataContract]
    public class NamedDateTime : INamedValue<DateTime>
    {
	    [DataMember]
        public string Name { get; set; }

		[DataMember]
		public DateTime Value { get; set; }
	}
}
