/*
 * Pairs a culture with a string id to identify a metadata entry; both stay settable after
 * construction.
 */
using ZALDAFEN.Services.Contracts.Models.Orders;

namespace ZALDAFEN.Services.Contracts.Models.Metadata
{
	public class MetadataIdentity
	{
		public Culture Culture { get; set; }

		public string Id { get; set; }

		public MetadataIdentity() { }

		public MetadataIdentity(Culture culture, string id)
		{
			this.Culture = culture;
			this.Id = id;
		}
	}
}
