/*
 * Receives the PSP's answer to an EMV authorization, with one property per element mapped by
 * Three3CXmlField. Every element is marked IsOptional except EftAuthorizationType, Amount and
 * TimeStamp. Values stay as the strings, enums and nullable floats declared here; only the
 * timestamp gains a typed view, converted to and from TimeStampAsString by base-class helpers.
 * Nothing in the type checks or links fields, so consumers must handle any combination of present
 * and absent values.
 */
using System;
using TORMEVEL.Integrations.Planet.ThreeCXml;

namespace TORMEVEL.Integrations.Planet.ThreeCXml.Messages
{
	[MainType("EftAuthorizationEmv")]
	public class EftAuthorizationEmvResponse : Response
	{
		#region Properties

		[Three3CXmlField("EftAuthorizationType")]
		public EftAuthorizationTypeEnum EftAuthorizationType { get; set; }

		/// <summary>
		/// Being a non-nullable enum, it reads as the enum's zero value until it is assigned.
		/// </summary>
		[Three3CXmlField("Result", IsOptional = true)]
		public ResultEnum Result { get; set; }

		[Three3CXmlField("ResultReason", IsOptional = true)]
		public String ResultReason { get; set; }

		/// <summary>
		/// Nullable single-precision values, unlike the decimal Amount on the request, so a
		/// received amount can carry binary rounding; for example, 0.1 is held as about
		/// 0.100000001.
		/// </summary>
		[Three3CXmlField("Amount")]
		public Nullable<Single> Amount { get; set; }

		[Three3CXmlField("AmountUsed", IsOptional = true)]
		public Nullable<Single> AmountUsed { get; set; }
		
		[Three3CXmlField("AmountExtra", IsOptional = true)]
		public Nullable<Single> AmountExtra { get; set; }
		
		[Three3CXmlField("BankAuthCode", IsOptional = true)]
		public String BankAuthCode { get; set; }
		
		[Three3CXmlField("BankResultCode", IsOptional = true)]
		public String BankResultCode { get; set; }
		
		[Three3CXmlField("CardExpiryDate", IsOptional = true)]
		public String CardExpiryDate { get; set; }
		
		[Three3CXmlField("CardFunctionId", IsOptional = true)]
		public String CardFunctionId { get; set; }
		
		[Three3CXmlField("CardFunctionName", IsOptional = true)]
		public String CardFunctionName { get; set; }
		
		[Three3CXmlField("CardInvoiceCompanyId", IsOptional = true)]
		public String CardInvoiceCompanyId { get; set; }
		
		[Three3CXmlField("CardInvoiceCompanyName", IsOptional = true)]
		public String CardInvoiceCompanyName { get; set; }
		
		/// <summary>
		/// Same zero-value behavior as Result: an unassigned CardInputMethod reads as the enum's
		/// default.
		/// </summary>
		[Three3CXmlField("CardInputMethod", IsOptional = true)]
		public CardInputMethodEnum CardInputMethod { get; set; }
		
		[Three3CXmlField("CardNumber", IsOptional = true)]
		public String CardNumber { get; set; }
		
		[Three3CXmlField("CardSchemeId", IsOptional = true)]
		public String CardSchemeId { get; set; }
		
		[Three3CXmlField("CardSchemeName", IsOptional = true)]
		public String CardSchemeName { get; set; }
		
		[Three3CXmlField("CardSchemeLabel", IsOptional = true)]
		public String CardSchemeLabel { get; set; }
		
		[Three3CXmlField("CardStartDate", IsOptional = true)]
		public String CardStartDate { get; set; }
		
		[Three3CXmlField("CurrencyUsed", IsOptional = true)]
		public String CurrencyUsed { get; set; }

		[Three3CXmlField("Currency", IsOptional = true)]
		public String Currency { get; set; }
		
		[Three3CXmlField("EmvTransactionStatusInformation", IsOptional = true)]
		public String EmvTransactionStatusInformation { get; set; }
		
		[Three3CXmlField("EmvTerminalVerifResult", IsOptional = true)]
		public String EmvTerminalVerifResult { get; set; }
		
		[Three3CXmlField("EmvApplicationId", IsOptional = true)]
		public String EmvApplicationId { get; set; }
		
		[Three3CXmlField("MerchantId", IsOptional = true)]
		public String MerchantId { get; set; }

		[Three3CXmlField("Message", IsOptional = true)]
		public String Message { get; set; }

		[Three3CXmlField("PrintData1", IsOptional = true)]
		public String PrintData1 { get; set; }

		[Three3CXmlField("PrintData2", IsOptional = true)]
		public String PrintData2 { get; set; }

		/// <summary>
		/// Raw timestamp text; the typed TimeStamp below parses it on each read and rewrites it on
		/// each set, so the two never diverge.
		/// </summary>
		[Three3CXmlField("TimeStamp")]
		public String TimeStampAsString { get; set; }

		/// <summary>
		/// Excluded from System.Xml.Serialization and carries no field mapping, so only the string
		/// form corresponds to the element.
		/// </summary>
		[System.Xml.Serialization.XmlIgnore]
		public DateTime? TimeStamp
		{
			get { return ParseDateTime(TimeStampAsString); }
			set { TimeStampAsString = DateTimeToString(value); }
		}

		[Three3CXmlField("TransRefNum", IsOptional = true)]
		public String TransRefNum { get; set; }

		[Three3CXmlField("EmvTerminalId", IsOptional = true)]
		public String EmvTerminalId { get; set; }

		[Three3CXmlField("EmvPinVerified", IsOptional = true)]
		public String EmvPinVerified { get; set; }

		[Three3CXmlField("SignatureRequired", IsOptional = true)]
		public String SignatureRequired { get; set; }

		[Three3CXmlField("Country", IsOptional = true)]
		public String Country { get; set; }

		#endregion

		#region Constructor

		public EftAuthorizationEmvResponse()
			: base()
		{
		}

		#endregion
	}
}
