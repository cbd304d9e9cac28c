/*
 * Builds outgoing EPAS envelopes and decodes incoming ones. When building, the header's Type picks
 * a SaleToPOIRequest or a SaleToPOIResponse. The message header gets the protocol version, the
 * terminal and workstation ids, and a ServiceID that counts up across the whole process, so
 * replies can be matched to requests. When decoding, the bytes are tried with an XmlSerializer for
 * each known envelope type in turn. If no type fits, the message is logged and null is returned.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Xml.Serialization;
using TORMEVEL.Integrations.WestPay.Protocols.Epas.Messaging.Requests;
using log4net;

namespace TORMEVEL.Integrations.WestPay.Protocols.Epas.Messaging
{
    public class EpasMessageFactory : IEpasMessageFactory
    {
        // EpasMessageFactory has knowledge of all EpasMessage.. classes for (de)serialization
        static readonly ILog _log = LogManager.GetLogger(typeof(EpasMessageFactory));
        /// <summary>
        /// Decoding tries these types in this order, so a request envelope wins if both types could
        /// read the bytes.
        /// </summary>
        private static readonly Type[] KnownMessageTypes = new[] {typeof(SaleToPOIRequest), typeof(SaleToPOIResponse)};

        /// <summary>
        /// Static, so every factory instance draws ServiceIDs from one counter; it is only changed
        /// through Interlocked so concurrent Create calls get distinct values.
        /// </summary>
        private static int _correlationRef;
        public const string ProtocolVersion = "1.0";

        private readonly string _terminalId;
        private readonly string _workstationId;

        public EpasMessageFactory(string terminalId, string workstationId)
        {
            _terminalId = terminalId;
            _workstationId = workstationId;
        }

        /// <summary>
        /// The request is passed twice: as the header (type, class, category) and, through Body, as
        /// the envelope payload.
        /// </summary>
        public IEpasMessageEnvelope CreateFromRequest<T>(EpasRequest<T> request)
        {
            return Create(request, request.Body);
        }

        // Use this if you want to send a request that is not one of the known EpasRequests.
        // This is mandatory when you want to swap in an EpasResponse
        public IEpasMessageEnvelope Create(EpasMessageHeader epasMessageHeader, object body)
        {
            // Interlocked.Increment wraps past int.MaxValue to negative values, and the uint cast
            // keeps the ServiceID text non-negative; for example int.MinValue becomes 2147483648.
            var correlation = (uint)Interlocked.Increment(ref _correlationRef);
            // Any header type other than Request yields a response envelope.
            IEpasMessageEnvelope envelope = epasMessageHeader.Type == EpasMessageType.Request
                ? new SaleToPOIRequest()
                : (IEpasMessageEnvelope)new SaleToPOIResponse();

            // The three enum fields are written with ToString, so the enum member names are the
            // exact strings sent on the wire.
            envelope.MessageHeader = new MessageHeaderType
                                     {
                                         ProtocolVersion = ProtocolVersion,
                                         POIID = _terminalId,
                                         WorkstationID = _workstationId,
                                         MessageType = epasMessageHeader.Type.ToString(), // "Request" or "Response"
                                         MessageClass = epasMessageHeader.Class.ToString(), // "Event" or "Service"
                                         MessageCategory = epasMessageHeader.Category.ToString(), // "Login","Logout","Financial","Event","Abort","Reversal"
                                         ServiceID = correlation.ToString()
                                     };
            envelope.Item = body;
            return envelope;
        }

        public static IEpasMessageEnvelope Create(byte[] encodedMessage)
        {
            // The first type whose Deserialize does not throw InvalidOperationException is
            // returned; XmlSerializer throws that exception when the root element or content does
            // not fit the type.
            foreach (Type knownMessageType in KnownMessageTypes)
            {
                //try deserializing as different messages types
                try
                {
                    // A fresh MemoryStream for each attempt, because a failed attempt may already
                    // have read part of the previous one.
                    using (Stream stream = new MemoryStream(encodedMessage))
                    {
                            var xs = new XmlSerializer(knownMessageType);
                            return (IEpasMessageEnvelope)xs.Deserialize(stream);
                    }
                }
                catch (InvalidOperationException)
                {
                }
            }
            // Reached only when every known type failed; the raw bytes are logged as UTF-8 text,
            // or just their length if decoding throws.
            try
            {
                var decodedMessage = Encoding.UTF8.GetString(encodedMessage);
                _log.Error($"Could not process message from terminal! Message data: {decodedMessage}");
            }
            catch (Exception)
            {
                _log.Error($"Could not process message from terminal! Could not get text from message. Message size: {encodedMessage.Length}");
            }

            // Callers must handle null as "unrecognised message".
            return null;
        }

    }
}
