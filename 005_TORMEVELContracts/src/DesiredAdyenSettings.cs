using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace TORMEVEL.Contracts
{
	public class DesiredAdyenSettings
	{
		public const string IoTHubPropertyName = "AdyenSettings";

		public DesiredAdyenSettings()
		{
			TerminalMonitorInterval = 60000;
		}

		[Required]
		public string POIID { get; set; }

		/// <summary>
		/// "Test" selects the test environment, anything else live; UseEndpointType "Local" talks to the
		/// terminal at TerminalLocalEndpoint, anything else to AdyenCloudEndpoint.
		/// </summary>
		public string Environment { get; set; }
		public string UseEndpointType { get; set; }
		public string AdyenCloudEndpoint { get; set; }
		public string TerminalLocalEndpoint { get; set; }

		public string MerchantAccount { get; set; }
		public string XApiKey { get; set; }
		public string KeyIdentifier { get; set; }
		public string Password { get; set; }
		public string KeyVersion { get; set; }

		public List<Mapping> CardIssuerMapping { get; set; }

		public long TerminalMonitorInterval { get; set; }
	}
}
