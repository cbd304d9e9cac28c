using TORMEVEL.Integrations.Planet.ThreeCXml;
using System;
using System.Xml.Serialization;

namespace TORMEVEL.Integrations.Planet.ThreeCXml.Messages
{
	/// <summary>
	/// A Request dedicated request to retrieve the data that the PSP stores about all its terminals.
	/// </summary>
	[MainType("CheckStatus")]
	public class CheckStatusRequest : Request
	{
		public CheckStatusRequest()
			: base()
		{ }

		/// <summary>
		/// Optional here, unlike the authorization and settlement messages, so a status query may
		/// leave it unset.
		/// </summary>
		[Three3CXmlField("TimeStamp", IsOptional = true)]
		public String TimeStampAsString { get; set; }

		[XmlIgnore]
		public DateTime? TimeStamp
		{
			get { return ParseDateTime(TimeStampAsString); }
			set { TimeStampAsString = DateTimeToString(value); }
		}

		/// <summary>
		/// Header field rather than body field, and optional, so the query can go out without a
		/// location.
		/// </summary>
		[Three3CXmlHeaderField("RequesterLocationId", IsOptional = true)]
		public String RequesterLocationId { get; set; }
	}
}
