/*
 * Turns an envelope into bytes: XmlSerializer writes it to memory, the XML is read back as text
 * and written to the console, and that text is returned encoded as UTF-8.
 */
using System.IO;
using TORMEVEL.Integrations.WestPay.Protocols.Epas.Messaging;
using log4net;
using System;
using System.Text;
using System.Xml.Serialization;

namespace TORMEVEL.Integrations.WestPay.Protocols.Epas
{
    public static class IEpasMessageEnvelopeExtensions
    {
        public static byte[] Encode(this IEpasMessageEnvelope envelope)
        {
            // XmlSerializer needs a concrete type, so the runtime type is used rather than the
            // interface.
            var serializer = new XmlSerializer(envelope.GetType());

            using (var stream = new MemoryStream())
            {
                serializer.Serialize(stream, envelope);
                stream.Position = 0;
                using (var sr = new StreamReader(stream))
                {
                    var xmlString = sr.ReadToEnd();

                    Console.WriteLine(xmlString);

                    return Encoding.UTF8.GetBytes(xmlString);
                }
            }
        }
    }
}
