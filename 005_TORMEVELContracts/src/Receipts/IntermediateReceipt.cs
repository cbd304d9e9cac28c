/*
 * Receipt content in data-contract form: culture and heading text, plus TextArea sections around
 * the order and payment details. PaymentInfo can hold subtypes such as CardPaymentInfo.
 */
using System.Runtime.Serialization;

namespace TORMEVEL.Contracts.Receipts
{
	[DataContract]
	public class IntermediateReceipt
	{
		[DataMember]
		public string Culture { get; set; }

		[DataMember]
		public string Heading { get; set; }

		[DataMember]
		public TextArea Greeting { get; set; }

		[DataMember]
		public TextArea Header { get; set; }
		
		[DataMember]
		public TextArea CustomerInfo { get; set; }

		[DataMember]
		public OrderInfo OrderInfo { get; set; }

		[DataMember]
		public PaymentInfo PaymentInfo { get; set; }

		[DataMember]
		public TextArea Footer { get; set; }

		[DataMember]
		public TextArea EndNotes { get; set; }
	}
}
