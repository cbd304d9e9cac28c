/*
 * Holds one payment method's identifiers as settable strings for JSON serialization.
 */
namespace TORMEVEL {
	public class paymentMethod {

		public paymentMethod(string id, string type, string eventContract, string additionalData = null) {
			this.id = id;
			this.type = type;
			this.eventContract = eventContract;
			this.additionalData = additionalData;
		}

		public string id {
			get; set;
		}

		public string type {
			get; set;
		}

		public string eventContract {
			get; set;
		}

		/// <summary>
		/// When additionalData is null, the property is left out of serialized JSON instead of
		/// being written as null.
		/// </summary>
		[Newtonsoft.Json.JsonProperty(NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
		public string additionalData {
			get; set;
		}
	}
}
