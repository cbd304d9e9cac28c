/*
 * Turns Request objects into XML strings whose root is always named "Request", and parses response
 * strings into a chosen type whose root is "Response". XmlSerializer instances are cached per type
 * in static dictionaries shared by every MessageSerializer. The encoding passed in is used both to
 * write and to read the text.
 */
using log4net;
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace TORMEVEL.Integrations.Planet.ThreeCXml {
    public class MessageSerializer
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(MessageSerializer));
        /// <summary>
        /// Requests and responses have separate caches because one type would get a different root
        /// name in each role.
        /// </summary>
        private static readonly ConcurrentDictionary<System.Type, XmlSerializer> RequestSerializers = new ConcurrentDictionary<System.Type, XmlSerializer>();
        private static readonly ConcurrentDictionary<System.Type, XmlSerializer> ResponseSerializers = new ConcurrentDictionary<System.Type, XmlSerializer>();
        private readonly Encoding _encoding;
        private readonly XmlSerializerNamespaces _namespaces;
        private readonly XmlWriterSettings _settings;

        public MessageSerializer(Encoding encoding)
        {
            _encoding = encoding;
            _settings = new XmlWriterSettings
            {
                OmitXmlDeclaration = true,
                Encoding = _encoding
            };
            // The single empty namespace keeps the serializer from adding xmlns:xsi and xmlns:xsd
            // attributes to the root element.
            _namespaces = new XmlSerializerNamespaces(new[] { XmlQualifiedName.Empty });
            _namespaces.Add("", "");
        }

        public string Serialize(Messages.Request r)
        {
            var overrides = new XmlAttributes();
            overrides.XmlRoot = new XmlRootAttribute("Request");
            var attrOverrides = new XmlAttributeOverrides();
            // These overrides take effect only the first time a type is seen; later calls reuse
            // the cached serializer and discard them.
            attrOverrides.Add(r.GetType(), overrides);
            var serializer = RequestSerializers.GetOrAdd(r.GetType(), t => new XmlSerializer(t, attrOverrides));

            string serializedXml = null;
            using (var memoryStream = new MemoryStream())
            using (var xmlWriter = XmlWriter.Create(memoryStream, _settings))
            {
                serializer.Serialize(xmlWriter, r, _namespaces);
                serializedXml = _encoding.GetString(memoryStream.ToArray());
            }

            return serializedXml;
        }

        public T Deserialize<T>(string xml)
        {
            var overrides = new XmlAttributes();
            // The root is "Response" whatever T is called, so every response body must use that
            // element name.
            overrides.XmlRoot = new XmlRootAttribute("Response");
            var attrOverrides = new XmlAttributeOverrides();
            attrOverrides.Add(typeof(T), overrides);

            T res;
            var serializer = ResponseSerializers.GetOrAdd(typeof(T), t => new XmlSerializer(t, attrOverrides));
            using (var stream = new MemoryStream(_encoding.GetBytes(xml)))
            {
                using (var reader = new StreamReader(stream))
                {
                    res = (T)serializer.Deserialize(reader);
                }
            }
            return res;
        }
    }
}
