using TORMEVEL.Integrations.Planet.ThreeCXml;
using System;

namespace TORMEVEL.Integrations.Planet.ThreeCXml.Messages
{
	/// <summary>
	/// A response to the <see cref="CheckStatusRequest"/> which carries the requested information.
	/// </summary>
	[MainType("CheckStatus")]
	public class CheckStatusResponse : Response
	{
		public CheckStatusResponse()
			: base()
		{ }

		/// <summary>
		/// Every field here is plain text, so no enum parsing can fail while reading a status
		/// reply.
		/// </summary>
		[Three3CXmlField("EmvTerminalId")]
		public String EmvTerminalId { get; set; }

		[Three3CXmlField("Result")]
		public String Result { get; set; }

		[Three3CXmlField("Status")]
		public String Status { get; set; }

		[Three3CXmlField("Message")]
		public String Message { get; set; }
	}
}
