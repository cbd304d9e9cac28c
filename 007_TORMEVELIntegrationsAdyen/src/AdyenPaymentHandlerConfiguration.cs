/*
 * Holds the Adyen settings the payment handler parses from its kiosk settings: the endpoint
 * choice, the credentials and the numeric key version.
 */
using System;
using System.Security.Policy;
using Adyen;
using Environment = Adyen.Model.Enum.Environment;

namespace TORMEVEL.Integrations.Adyen
{
	public class AdyenPaymentHandlerConfiguration
	{
		public string CloudEndpoint { get; set; }
		public Environment Environment { get; set; }
		public EndpointTypeEnum UseEndpointType { get; set; }
		public string MerchantAccount { get; set; }
		public string XApiKey { get; set; }
		public string KeyIdentifier { get; set; }
		public string Password { get; set; }
		public int KeyVersion { get; set; }
	}
}
