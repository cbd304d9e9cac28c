// Stand-in for the Azure IoT SDK's twin types (Microsoft.Azure.Devices.Shared): a device twin's desired
// and reported properties, each a JSON object read and written by property name.
using Newtonsoft.Json.Linq;

namespace Microsoft.Azure.Devices.Shared
{
    public class Twin
    {
        public TwinProperties Properties { get; } = new TwinProperties();
    }

    public class TwinProperties
    {
        public TwinCollection Desired { get; set; } = new TwinCollection();
        public TwinCollection Reported { get; set; } = new TwinCollection();
    }

    /// <summary>
    /// Values come back as JSON tokens (dynamic); anything set is stored as its JSON form.
    /// </summary>
    public class TwinCollection
    {
        private readonly JObject _object;

        public TwinCollection() : this(new JObject()) { }

        internal TwinCollection(JObject jObject) { _object = jObject ?? new JObject(); }

        public bool Contains(string propertyName) => _object.ContainsKey(propertyName);

        public dynamic this[string propertyName]
        {
            get => _object[propertyName];
            set => _object[propertyName] = (object)value == null ? JValue.CreateNull() : JToken.FromObject((object)value);
        }

        public string ToJson() => _object.ToString(Newtonsoft.Json.Formatting.None);

        internal JObject AsJObject() => _object;
    }
}
