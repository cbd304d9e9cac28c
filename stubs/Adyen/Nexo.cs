// Stand-in for the Adyen .NET SDK's terminal API model (Adyen.Model.Nexo): the messages and fields 007 reads and
// writes. On the wire each message body is named after its type, e.g. "PaymentRequest" (MessagePayloadConverter);
// enums go as their names.
using System;
using Adyen.Model.Nexo.Message;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace Adyen.Model.Nexo
{
    [JsonConverter(typeof(MessagePayloadConverter))]
    public abstract class SaleToPOIMessage
    {
        /// <summary>
        /// The SDK's request and response also carry a SecurityTrailer, which is used for encrypted
        /// local messages. This stub has only the header and the payload, so it can neither build
        /// nor read an encrypted message.
        /// </summary>
        public MessageHeader MessageHeader { get; set; }
        public object MessagePayload { get; set; }
    }

    public class SaleToPOIRequest : SaleToPOIMessage
    {
    }

    public class SaleToPOIResponse : SaleToPOIMessage
    {
    }

    public class MessageHeader
    {
        public MessageClassType MessageClass { get; set; }
        public MessageCategoryType MessageCategory { get; set; }
        public MessageType MessageType { get; set; }
        public string SaleID { get; set; }
        public string ServiceID { get; set; }
        public string POIID { get; set; }
    }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum MessageClassType { Service }

    /// <summary>
    /// These are four of the SDK's many categories. A header naming any other category, such as
    /// Abort or Login, makes StringEnumConverter throw on reading here, where the SDK would accept
    /// it.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum MessageCategoryType { Payment, TransactionStatus, Reversal, Diagnosis }

    /// <summary>
    /// The SDK also has Notification, which this stub cannot read.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum MessageType { Request, Response }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum DocumentQualifierType { CashierReceipt, CustomerReceipt }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum ResultType { Success, Failure, Partial }

    /// <summary>
    /// These are a subset of the SDK's error conditions. A response carrying any other condition,
    /// such as Aborted, Busy or NotAllowed, throws on reading here.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum ErrorConditionType { Cancel, InProgress, Refusal, UnreachableHost, UnavailableService, UnavailableDevice }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum ReversalReasonType { MerchantCancel }

    /// <summary>
    /// The SDK also has Maintenance, which a terminal can report and this stub cannot read.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum GlobalStatusType { OK, Busy, Unreachable }

    public class PaymentRequest
    {
        public SaleData SaleData { get; set; }
        public PaymentTransaction PaymentTransaction { get; set; }
    }

    public class SaleData
    {
        public TransactionIdentification SaleTransactionID { get; set; }
    }

    public class TransactionIdentification
    {
        public string TransactionID { get; set; }
        public DateTime TimeStamp { get; set; }
    }

    public class PaymentTransaction
    {
        public AmountsReq AmountsReq { get; set; }
    }

    public class AmountsReq
    {
        public string Currency { get; set; }
        public decimal? RequestedAmount { get; set; }
    }

    public class Response
    {
        public ResultType Result { get; set; }
        public ErrorConditionType? ErrorCondition { get; set; }
        /// <summary>Base64 of a JSON object.</summary>
        public string AdditionalResponse { get; set; }
    }

    public class PaymentResponse
    {
        public Response Response { get; set; }
        public POIData POIData { get; set; }
        public PaymentResult PaymentResult { get; set; }
        public PaymentReceipt[] PaymentReceipt { get; set; }
    }

    public class POIData
    {
        public TransactionIdentification POITransactionID { get; set; }
    }

    public class PaymentResult
    {
        public PaymentInstrumentData PaymentInstrumentData { get; set; }
    }

    public class PaymentInstrumentData
    {
        public CardData CardData { get; set; }
    }

    public class CardData
    {
        public string PaymentBrand { get; set; }
        public string MaskedPAN { get; set; }
        public SensitiveCardData SensitiveCardData { get; set; }
    }

    public class SensitiveCardData
    {
        public string ExpiryDate { get; set; }
    }

    public class PaymentReceipt
    {
        public DocumentQualifierType DocumentQualifier { get; set; }
        public OutputContent OutputContent { get; set; }
    }

    public class OutputContent
    {
        public OutputText[] OutputText { get; set; }
    }

    public class OutputText
    {
        public string Text { get; set; }
    }

    public class TransactionStatusRequest
    {
        public bool? ReceiptReprintFlag { get; set; }
        public DocumentQualifierType[] DocumentQualifier { get; set; }
        public MessageReference MessageReference { get; set; }
    }

    public class MessageReference
    {
        public MessageCategoryType? MessageCategory { get; set; }
        public string ServiceID { get; set; }
        public string POIID { get; set; }
    }

    public class TransactionStatusResponse
    {
        public Response Response { get; set; }
        public RepeatedMessageResponse RepeatedMessageResponse { get; set; }
    }

    public class RepeatedMessageResponse
    {
        public RepeatedResponseMessageBody RepeatedResponseMessageBody { get; set; }
    }

    [JsonConverter(typeof(MessagePayloadConverter))]
    public class RepeatedResponseMessageBody
    {
        public object MessagePayload { get; set; }
    }

    public class ReversalRequest
    {
        public OriginalPOITransaction OriginalPOITransaction { get; set; }
        public ReversalReasonType ReversalReason { get; set; }
    }

    public class OriginalPOITransaction
    {
        public TransactionIdentification POITransactionID { get; set; }
    }

    public class ReversalResponse
    {
        public Response Response { get; set; }
    }

    public class DiagnosisRequest
    {
        public bool HostDiagnosisFlag { get; set; }
    }

    public class DiagnosisResponse
    {
        public Response Response { get; set; }
        public POIStatus POIStatus { get; set; }
    }

    public class POIStatus
    {
        public GlobalStatusType GlobalStatus { get; set; }
    }
}

namespace Adyen.Model.Nexo.Message
{
    /// <summary>
    /// Writes a message's MessagePayload under the name of its type and reads it back from that name.
    /// </summary>
    public class MessagePayloadConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType) => true;

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            writer.WriteStartObject();
            foreach (var property in value.GetType().GetProperties())
            {
                var propertyValue = property.GetValue(value);
                if (propertyValue == null) continue;
                writer.WritePropertyName(property.Name == "MessagePayload" ? propertyValue.GetType().Name : property.Name);
                serializer.Serialize(writer, propertyValue);
            }
            writer.WriteEndObject();
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var message = Activator.CreateInstance(objectType);
            foreach (var property in JObject.Load(reader).Properties())
            {
                var own = objectType.GetProperty(property.Name);
                if (own != null && own.Name != "MessagePayload")
                {
                    own.SetValue(message, property.Value.ToObject(own.PropertyType, serializer));
                }
                else
                {
                    var payloadType = typeof(MessageHeader).Assembly.GetType("Adyen.Model.Nexo." + property.Name);
                    if (payloadType != null) objectType.GetProperty("MessagePayload").SetValue(message, property.Value.ToObject(payloadType, serializer));
                }
            }
            return message;
        }
    }
}
