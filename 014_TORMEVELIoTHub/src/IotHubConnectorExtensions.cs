using Newtonsoft.Json;
using System;
using System.Threading.Tasks;

namespace TORMEVEL.IoTHub
{
    public static class IotHubConnectorExtensions
    {
        /// <summary>
        /// Round-trips through JSON so any loosely typed twin value lands in T, matched by its
        /// JsonProperty names. A null input serializes to "null" and comes back as default(T).
        /// </summary>
        static T ParseObjectUsingJson<T>(dynamic obj)
        {
            var json = JsonConvert.SerializeObject(obj);
            return JsonConvert.DeserializeObject<T>(json);
        }

        /// <summary>
        /// Get all desired properties for some type, which is the point, this type will be a type that contains properties which
        /// have a JsonProperty attribute and the values will be put into a property on the object.
        /// </summary>
        /// <typeparam name="PropertyType">A type which has properties with JsonProperty attributes applied</typeparam>
        /// <param name="connector">The IoTConnector to get the desired property values from</param>
        /// <returns>A object of type which has properties with JsonProperty attributes applied which is filled with values retreived from the remote DeviceTwin</returns>
        public static Task<PropertyType> GetDesiredProperties<PropertyType>(this IIoTHubConnector connector)
            where PropertyType : new()
        {
            // Missing desired settings yield a new default-constructed object, never null.
            return GetProperties<PropertyType>(connector.GetDesiredPropertyValue);
        }

        /// <summary>
        /// Get all reported properties for some type, which is the point, this type will be a type that contains properties which
        /// have a JsonProperty attribute and the values will be put into a property on the object.
        /// </summary>
        /// <typeparam name="PropertyType">A type which has properties with JsonProperty attributes applied</typeparam>
        /// <param name="connector">The IoTConnector to get the reported property values from</param>
        /// <returns>A object of type which has properties with JsonProperty attributes applied which is filled with values retreived from the remote DeviceTwin</returns>
        public static Task<PropertyType> GetReportedProperties<PropertyType>(this IIoTHubConnector connector)
            where PropertyType : new()
        {
            return GetProperties<PropertyType>(connector.GetReportedPropertyValue);
        }

        /// <summary>
        /// Set up a callback to be called whenever a desired property changes remotely.
        /// </summary>
        /// <typeparam name="PropertyType">Type of desired property we are interested in.</typeparam>
        /// <param name="onDesiredPropertyChangedHandler">The callback function to call when the property changes remotely.</param>
        /// <returns>The task registering the callback</returns>
        public static Task OnDesiredPropertyChanged<PropertyType>(this IIoTHubConnector connector, Func<Task> onDesiredPropertyChangedHandler)
        {
            // Throws before registering anything if PropertyType lacks an IoTHubPropertyName
            // constant.
            return connector.OnDesiredPropertyChanged(ContractHelper.GetIoTHubPropertyNameFor<PropertyType>(), onDesiredPropertyChangedHandler);
        }

        /// <summary>
        /// Get the properties on some type.
        /// This method is public but mainly jsut to facilitate unit testing
        /// </summary>
        /// <typeparam name="PropertyType">The Type of the object that contains the properties</typeparam>
        /// <param name="getPropertyValues">A Func that retrieves the property value</param>
        /// <returns></returns>
        public static async Task<PropertyType> GetProperties<PropertyType>(Func<string, Task<object>> getPropertyValues)
        where PropertyType : new()
        {
            // The type's constant picks which single twin property is read; the whole settings
            // object lives under that one name.
            var ioTHubPropertyName = ContractHelper.GetIoTHubPropertyNameFor<PropertyType>();
            var properties = ParseObjectUsingJson<PropertyType>(await getPropertyValues(ioTHubPropertyName).ConfigureAwait(false));
            // Callers always get an instance: when the property is absent, PropertyType's
            // parameterless constructor supplies the defaults.
            return properties != null ? properties : new PropertyType();
        }

        /// <summary>
        /// The value is written whole under the type's property name; the constant must exist or
        /// this throws.
        /// </summary>
        public static async Task SetReportedProperties<PropertyType>(this IIoTHubConnector _connector, PropertyType propertyValue)
        {
            var ioTHubPropertyName = ContractHelper.GetIoTHubPropertyNameFor<PropertyType>();
            await _connector.SetReportedPropertyValue<PropertyType>(ioTHubPropertyName, propertyValue).ConfigureAwait(false);
        }
    }
}
