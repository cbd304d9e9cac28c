/*
 * Builds an EMV authorization request. The four-argument constructor fills the routing fields
 * inherited from Request, and the caller then sets the Three3CXmlField-mapped properties on the
 * object. TimeStamp is a typed view over TimeStampAsString, converted by base-class helpers.
 */
using System;
using System.Xml.Serialization;
using TORMEVEL.Integrations.Planet.ThreeCXml;

namespace TORMEVEL.Integrations.Planet.ThreeCXml.Messages
{
	/// <summary>
	/// Embedded request from the PSP to check whether an EMV Card transaction will be successful.
	/// </summary>
	[MainType("EftAuthorizationEmv")]
	public class EftAuthorizationEmvRequest : Request
	{
		#region Properties

		[Three3CXmlField("EftAuthorizationType")]
		public EftAuthorizationTypeEnum EftAuthorizationType { get; set; }

		[Three3CXmlField("EmvScenarioId")]
		public EmvScenarioIdEnum EmvScenarioId { get; set; }

		[Three3CXmlField("EmvTerminalId")]
		public String EmvTerminalId { get; set; }

		/// <summary>
		/// Decimal, so the amount goes out exactly as given.
		/// </summary>
		[Three3CXmlField("Amount")]
		public decimal Amount { get; set; }

		[Three3CXmlField("Currency", IsOptional = true)]
		public String Currency { get; set; }

		[Three3CXmlField("TimeStamp")]
		public String TimeStampAsString { get; set; }

		[XmlIgnore]
		public DateTime? TimeStamp
		{
			get { return ParseDateTime(TimeStampAsString); }
			set { TimeStampAsString = DateTimeToString(value); }
		}

		#endregion

		#region Constructor(s)

		/// <summary>
		/// Protected, so code outside derived types must use the constructor that supplies the
		/// sequence number and requester identifiers.
		/// </summary>
		protected EftAuthorizationEmvRequest()
			: base()
		{
		}

		/// <summary>
		/// Copies each argument into the matching inherited property; no value is checked, so nulls
		/// pass through unchanged.
		/// </summary>
		public EftAuthorizationEmvRequest(
			String sequenceNumber,
			String requesterLocationId,
			String requesterStationId,
			String requesterTransRefNum)
			: this()
		{
			SequenceNumber = sequenceNumber;
			RequesterTransRefNum = requesterTransRefNum;
			RequesterLocationId = requesterLocationId;
			RequesterStationId = requesterStationId;
		}

		#endregion
	}
}
