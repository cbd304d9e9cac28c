/*
 * Base for 3CXml response messages: it holds the header fields shared by its subclasses, maps the
 * concrete subclass to its header Type text, and checks that required fields are filled. The
 * constructor sets MainType from the runtime type, so MainTypeAsString is ready before any field
 * is set. SetOptional records per-instance overrides, and IsValid consults these before each
 * attribute's own IsOptional, so call SetOptional before IsValid. IsValid either returns true or
 * throws ThreeCXmlMessageException.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Xml.Serialization;

namespace TORMEVEL.Integrations.Planet.ThreeCXml.Messages
{
    [XmlRoot("Response")]
    [Serializable]

    public class Response
    {
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(Response));
        private Type _mainType;
        /// <summary>
        /// Per-instance map from C# property name to an optional flag, created lazily by
        /// SetOptional. While it is null, each attribute's own IsOptional applies.
        /// </summary>
        [NonSerialized]
        private Dictionary<string, bool> _optionalOverrides;

        [Three3CXmlHeaderField("Type")]
        public string MainTypeAsString { get; set; }

        /// <summary>
        /// XmlIgnore also keeps IsValid from throwing on this property, since it has no field
        /// attribute.
        /// </summary>
        [XmlIgnore]
        public Type MainType
        {
            get
            {
                return _mainType;
            }
            set
            {
                // A type without MainTypeAttribute is ignored silently: new Response() keeps
                // MainTypeAsString null, so its IsValid throws on the required Type header.
                var mainTypeInfo = value.GetCustomAttribute<MainTypeAttribute>();
                if (mainTypeInfo == null)
                    return;

                _mainType = value;
                MainTypeAsString = mainTypeInfo.MainType;
            }
        }

        [Three3CXmlHeaderField("SequenceNumber")]
        public string SequenceNumber { get; set; }

        [Three3CXmlHeaderField("RequesterLocationId", IsOptional = true)]
        public string RequesterLocationId { get; set; }

        [Three3CXmlHeaderField("RequesterTransRefNum")]
        public string RequesterTransRefNum { get; set; }

        [Three3CXmlHeaderField("RequesterStationId", IsOptional = true)]
        public string RequesterStationId { get; set; }

        [Three3CXmlHeaderField("ValidationId", IsOptional = true)]
        public string ValidationId { get; set; }

        [Three3CXmlHeaderField("ValidationCode", IsOptional = true)]
        public string ValidationCode { get; set; }

        [Three3CXmlHeaderField("RequesterHardwareId", IsOptional = true)]
        public string RequesterHardwareId { get; set; }

        [Three3CXmlHeaderField("TransRepeat", IsOptional = true)]
        public string TransRepeat { get; set; }

        public Response()
        {
            MainType = GetType();
        }

        protected static string DateTimeToString(DateTime? value)
        {
            if (value.HasValue)
            {
                return value.Value.ToString("yyyyMMddHHmmss");
            }
            return null;
        }

        /// <summary>
        /// Accepts only 14 or 17 characters and returns null for other lengths. A null string
        /// throws NullReferenceException, and a string of the right length but bad format makes
        /// ParseExact throw FormatException.
        /// </summary>
        protected static DateTime? ParseDateTime(string timeStamp)
        {
            if(timeStamp.Length == 14)
            {
                return DateTime.ParseExact(timeStamp, "yyyyMMddHHmmss", null);
            }
            if (timeStamp.Length == 17)
            {
                return DateTime.ParseExact(timeStamp, "yyyyMMddHHmmssfff", null);
            }
            else
            {
                return null;
            }
        }

        public bool IsValid()
        {
            bool isValid = true;
            string error = "";

            // GetProperties includes the inherited header properties, so they are checked along
            // with the subclass fields.
            foreach (var property in GetType().GetProperties())
            {
                var field = GetField(property);

                if (field == null)
                {
                    if(property.GetCustomAttribute<XmlIgnoreAttribute>() == null)
                    {
                        // Any new public property must carry a field attribute or XmlIgnore, or
                        // every IsValid call throws here.
                        throw new ThreeCXmlMessageException($"Property: {property.Name} is not a Three3CXmlField or XmlIgnore.");
                    }
                    continue;
                }

                bool isOptional = field.IsOptional;
                bool overridden;
                // An override from SetOptional wins over the attribute; for example,
                // SetOptional("CardNumber", false) turns an optional field into a required one.
                if (_optionalOverrides != null && _optionalOverrides.TryGetValue(property.Name, out overridden))
                    isOptional = overridden;
                if (isOptional)
                    continue;

                // Null values and empty ToString text fail. Enum values always yield non-empty
                // text, so enum fields pass.
                if (string.IsNullOrEmpty(property.GetValue(this)?.ToString()))
                {
                    error = $"Field: {field} is not set on {GetType().Name}";
                    isValid = false;
                }

                // Throws on the first missing field, so later properties are not checked.
                if (!isValid)
                {
                    throw new ThreeCXmlMessageException(error);
                }
            }

            return isValid;
        }

        private IThree3CXmlField GetField(PropertyInfo property)
        {
            // The header attribute is looked up first, and null is returned when the property has
            // neither attribute.
            IThree3CXmlField field = property.GetCustomAttribute<Three3CXmlHeaderFieldAttribute>();
            if (field == null)
            {
                field = property.GetCustomAttribute<Three3CXmlFieldAttribute>();
            }
            return field;
        }

        public void SetOptional(string propertyName, bool isOptional)
        {
            // GetProperty matches the exact, case-sensitive C# name, not the XML name given in the
            // attribute.
            PropertyInfo property = GetType().GetProperty(propertyName);

            if(property == null)
            {
                throw new ThreeCXmlMessageException($"Property: {propertyName} not found, cant change IsOptional.");
            }

            var field = GetField(property);

            if (field != null)
            {
                // Changes the attribute instance that reflection returned, and also keeps the
                // setting on this instance so later IsValid calls see it.
                field.IsOptional = isOptional;
                if (_optionalOverrides == null)
                    _optionalOverrides = new Dictionary<string, bool>();
                _optionalOverrides[property.Name] = isOptional;
            }

            if (field == null)
            {
                throw new ThreeCXmlMessageException($"Property: {propertyName} is not a Three3CXmlField.");
            }
        }
    }
}
