/*
 * Represents the EFT settlement EMV reply as a flat set of properties, each bound to an XML
 * element name by Three3CXmlField. The file also supplies the value wrapper and the string
 * conversion that some of those properties use when they are read. Amounts and the card input
 * method are held in CustomNullable, whose ReadXml and WriteXml handle the element themselves, so
 * an empty or blank element reads as no value instead of failing. When text is present, ReadXml
 * passes it to the To extension, which either parses an enum or converts with the invariant
 * culture. The wire timestamp is kept as a raw string, with a DateTime view that XML ignores and
 * that converts through the Response helpers.
 */
using System;
using System.Globalization;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace TORMEVEL.Integrations.Planet.ThreeCXml.Messages;

/// <summary>
/// The MainType name ties this class to the EftSettlementEmv message kind, the same attribute
/// Request reads to fill its Type header.
/// </summary>
[MainType("EftSettlementEmv")]
public class EftSettlementEmvResponse : Response
{
    [Three3CXmlField("EftSettlementType")]
    public EftSettlementTypeEnum EftSettlementType { get; set; }

    [Three3CXmlField("EmvTerminalId", IsOptional = true)]
    public string EmvTerminalId { get; set; }

    [Three3CXmlField("EmvScenarioId", IsOptional = true)]
    public string EmvScenarioId { get; set; }

    [Three3CXmlField("EmvTerminalMessage", IsOptional = true)]
    public string EmvTerminalMessage { get; set; }

    [Three3CXmlField("InvoiceId", IsOptional = true)]
    public string InvoiceId { get; set; }

    [Three3CXmlField("ZoneId", IsOptional = true)]
    public string ZoneId { get; set; }

    [Three3CXmlField("AttendantId", IsOptional = true)]
    public string AttendantId { get; set; }

    [Three3CXmlField("CardNumber", IsOptional = true)]
    public string CardNumber { get; set; }

    [Three3CXmlField("Token", IsOptional = true)]
    public string Token { get; set; }

    [Three3CXmlField("CardExpiryDate", IsOptional = true)]
    public string CardExpiryDate { get; set; }

    [Three3CXmlField("CardFunctionId", IsOptional = true)]
    public string CardFunctionId { get; set; }

    [Three3CXmlField("CardFunctionName", IsOptional = true)]
    public string CardFunctionName { get; set; }

    [Three3CXmlField("CardInvoiceCompanyId", IsOptional = true)]
    public string CardInvoiceCompanyId { get; set; }

    [Three3CXmlField("CardInvoiceCompanyName", IsOptional = true)]
    public string CardInvoiceCompanyName { get; set; }

    /// <summary>
    /// A blank element leaves HasValue false. Present text is parsed by enum name or number through
    /// To, and an unknown name throws.
    /// </summary>
    [Three3CXmlField("CardInputMethod", IsOptional = true)]
    public CustomNullable<CardInputMethodEnum> CardInputMethod { get; set; }

    /// <summary>
    /// This field is marked required but still wrapped. An element written as &lt;Amount/&gt; or
    /// &lt;Amount&gt;&lt;/Amount&gt; gives HasValue false rather than a parse error, while
    /// &lt;Amount&gt;12.50&lt;/Amount&gt; becomes 12.5 regardless of the machine's culture.
    /// </summary>
    [Three3CXmlField("Amount")]
    public CustomNullable<float> Amount { get; set; }

    [Three3CXmlField("AmountUsed", IsOptional = true)]
    public CustomNullable<float> AmountUsed { get; set; }

    [Three3CXmlField("AmountExtra", IsOptional = true)]
    public CustomNullable<float> AmountExtra { get; set; }

    [Three3CXmlField("Currency", IsOptional = true)]
    public string Currency { get; set; }

    [Three3CXmlField("TransactionUID", IsOptional = true)]
    public TransactionUid TransactionUid { get; set; }

    /// <summary>
    /// Like Result below, this is a plain enum rather than a CustomNullable, so an unassigned value
    /// and the enum's default look the same to callers.
    /// </summary>
    [Three3CXmlField("AuthCodeInputMethod", IsOptional = true)]
    public AuthCodeInputMethodEnum AuthCodeInputMethod { get; set; }

    [Three3CXmlField("BankAuthCode", IsOptional = true)]
    public string BankAuthCode { get; set; }

    [Three3CXmlField("BankResultCode", IsOptional = true)]
    public string BankResultCode { get; set; }

    [Three3CXmlField("Result", IsOptional = true)]
    public ResultEnum Result { get; set; }

    [Three3CXmlField("ResultReason", IsOptional = true)]
    public string ResultReason { get; set; }

    /// <summary>
    /// Required, and kept as the raw string that travels on the wire; TimeStamp below is the typed
    /// view over it.
    /// </summary>
    [Three3CXmlField("TimeStamp")]
    public string TimeStampAsString { get; set; }

    /// <summary>
    /// Excluded from XML so the value is not written twice. Reading parses TimeStampAsString and
    /// writing replaces it, so the string is the only stored state.
    /// </summary>
    [XmlIgnore]
    public DateTime? TimeStamp
    {
        get => ParseDateTime(TimeStampAsString);
        set => TimeStampAsString = DateTimeToString(value);
    }

    /// <summary>
    /// Unlike Amount, these amounts stay raw strings, so no numeric conversion or culture handling
    /// is applied to them.
    /// </summary>
    [Three3CXmlField("AmountAuthorized", IsOptional = true)]
    public string AmountAuthorized { get; set; }

    [Three3CXmlField("AmountVAT", IsOptional = true)]
    public string AmountVat { get; set; }

    [Three3CXmlField("CardTrack1Data", IsOptional = true)]
    public string CardTrack1Data { get; set; }

    [Three3CXmlField("CardTrack2Data", IsOptional = true)]
    public string CardTrack2Data { get; set; }

    [Three3CXmlField("CardTrack3Data", IsOptional = true)]
    public string CardTrack3Data { get; set; }

    [Three3CXmlField("CardStartDate", IsOptional = true)]
    public string CardStartDate { get; set; }

    [Three3CXmlField("CardIssueNumber", IsOptional = true)]
    public string CardIssueNumber { get; set; }

    [Three3CXmlField("CardSchemeId", IsOptional = true)]
    public string CardSchemeId { get; set; }

    [Three3CXmlField("CardSchemeName", IsOptional = true)]
    public string CardSchemeName { get; set; }

    [Three3CXmlField("CardSchemeLabel", IsOptional = true)]
    public string CardSchemeLabel { get; set; }

    [Three3CXmlField("EmvTransactionStatusInformation", IsOptional = true)]
    public string EmvTransactionStatusInformation { get; set; }

    [Three3CXmlField("EmvTerminalVerifResult", IsOptional = true)]
    public string EmvTerminalVerifResult { get; set; }

    [Three3CXmlField("EmvApplicationId", IsOptional = true)]
    public string EmvApplicationId { get; set; }

    [Three3CXmlField("MerchantId", IsOptional = true)]
    public string MerchantId { get; set; }

    [Three3CXmlField("Message", IsOptional = true)]
    public string Message { get; set; }

    [Three3CXmlField("PrintData1", IsOptional = true)]
    public string PrintData1 { get; set; }

    [Three3CXmlField("PrintData2", IsOptional = true)]
    public string PrintData2 { get; set; }

    [Three3CXmlField("UserData1", IsOptional = true)]
    public string UserData1 { get; set; }

    [Three3CXmlField("UserData2", IsOptional = true)]
    public string UserData2 { get; set; }

    [Three3CXmlField("UserData3", IsOptional = true)]
    public string UserData3 { get; set; }

    [Three3CXmlField("UserData4", IsOptional = true)]
    public string UserData4 { get; set; }

    [Three3CXmlField("DCCFlag", IsOptional = true)]
    public string DccFlag { get; set; }

    [Three3CXmlField("LocalAmount", IsOptional = true)]
    public string LocalAmount { get; set; }

    [Three3CXmlField("LocalCurrency", IsOptional = true)]
    public string LocalCurrency { get; set; }
    
    [Three3CXmlField("EmvPinVerified", IsOptional = true)]
    public string EmvPinVerified { get; set; }

    [Three3CXmlField("SignatureRequired", IsOptional = true)]
    public string SignatureRequired { get; set; }

    [Three3CXmlField("Country", IsOptional = true)]
    public string Country { get; set; }

    [Three3CXmlField("TransRefNum", IsOptional = true)]
    public string TransRefNum { get; set; }

    [Three3CXmlField("CurrencyUsed", IsOptional = true)]
    public string CurrencyUsed { get; set; }

    [Three3CXmlField("BinRate", IsOptional = true)]
    public string BinRate { get; set; }

    [Three3CXmlField("BinAmount", IsOptional = true)]
    public string BinAmount { get; set; }

    [Three3CXmlField("BinCurrency", IsOptional = true)]
    public string BinCurrency { get; set; }

    [Three3CXmlField("CardholderNameFirst", IsOptional = true)]
    public string CardholderNameFirst { get; set; }

    [Three3CXmlField("CardholderNameLast", IsOptional = true)]
    public string CardholderNameLast { get; set; }

    [Three3CXmlField("CardholderStreetAddress1", IsOptional = true)]
    public string CardholderStreetAddress1 { get; set; }

    [Three3CXmlField("CardholderStreetAddress2", IsOptional = true)]
    public string CardholderStreetAddress2 { get; set; }

    [Three3CXmlField("CardholderCity", IsOptional = true)]
    public string CardholderCity { get; set; }

    [Three3CXmlField("CardholderZipCode", IsOptional = true)]
    public string CardholderZipCode { get; set; }

    [Three3CXmlField("CardholderState", IsOptional = true)]
    public string CardholderState { get; set; }

    [Three3CXmlField("CardholderCountry", IsOptional = true)]
    public string CardholderCountry { get; set; }

    [Three3CXmlField("CardholderCompany", IsOptional = true)]
    public string CardholderCompany { get; set; }

    [Three3CXmlField("CardholderEmail", IsOptional = true)]
    public string CardholderEmail { get; set; }

    [Three3CXmlField("CVV2", IsOptional = true)]
    public string Cvv2 { get; set; }

    [Three3CXmlField("MarketData", IsOptional = true)]
    public MarketData MarketData { get; set; }

    [Three3CXmlField("TdsAuthentResultCode", IsOptional = true)]
    public string TdsAuthentResultCode { get; set; }

    [Three3CXmlField("TdsAuthentIndicator", IsOptional = true)]
    public string TdsAuthentIndicator { get; set; }

    [Three3CXmlField("TdsAuthentCryptogram", IsOptional = true)]
    public string TdsAuthentCryptogram { get; set; }

    [Three3CXmlField("TdsTransIdentifier", IsOptional = true)]
    public string TdsTransIdentifier { get; set; }

    [Three3CXmlField("PosEnvironment", IsOptional = true)]
    public string PosEnvironment { get; set; }

    [Three3CXmlField("TransInitiator", IsOptional = true)]
    public string TransInitiator { get; set; }

    [Three3CXmlField("OriginalRTRN", IsOptional = true)]
    public string OriginalRtrn { get; set; }

    [Three3CXmlField("COFIndicator", IsOptional = true)]
    public string CofIndicator { get; set; }

    [Three3CXmlField("MITType", IsOptional = true)]
    public string MitType { get; set; }

    [Three3CXmlField("SCATransRef", IsOptional = true)]
    public string ScaTransRef { get; set; }

    [Three3CXmlField("AgreementRef", IsOptional = true)]
    public string AgreementRef { get; set; }

    [Three3CXmlField("SCAExemptionInd", IsOptional = true)]
    public string ScaExemptionInd { get; set; }

    [Three3CXmlField("TdsVersion", IsOptional = true)]
    public string TdsVersion { get; set; }

    [Three3CXmlField("TdsDSTransID", IsOptional = true)]
    public string TdsDsTransId { get; set; }
}

/// <summary>
/// Value wrapper for struct types that reads and writes its own XML element, so an element without
/// text gives no value instead of a parse failure. The default instance has HasValue false, and a
/// value comes only from the implicit conversion from T or from ReadXml.
/// </summary>
public struct CustomNullable<T>
    : IXmlSerializable where T : struct
{
    private T value;
    private bool hasValue;
    public bool HasValue => hasValue;
    public T Value => value;

    /// <summary>
    /// Struct members are private by default, so callers create instances through the implicit
    /// conversion below.
    /// </summary>
    CustomNullable(T value)
    {
        hasValue = true;
        this.value = value;
    }

    public XmlSchema GetSchema()
    {
        return null;
    }

    /// <summary>
    /// Expects the reader on the wrapper's start element and leaves it past the matching end, so
    /// the outer reader can continue with the next field.
    /// </summary>
    public void ReadXml(global::System.Xml.XmlReader reader)
    {
        // A self-closing element such as <Amount/> has no end tag, so one Read steps past it and
        // the ReadEndElement step below is skipped.
        if (reader.IsEmptyElement)
        {
            hasValue = false;
            reader.Read();
            return;
        }

        var stringValue = reader.ReadString();

        // Blank text, as in <Amount></Amount>, clears HasValue but leaves the value field
        // untouched, so only HasValue tells whether Value is meaningful.
        if (string.IsNullOrEmpty(stringValue)) hasValue = false;
        else
        {
            // stringValue is a string, so for an enum T the cast to string inside To succeeds; any
            // other T goes through Convert.ChangeType with the invariant culture.
            var readValue = stringValue.To<T>();

            value = readValue;
            hasValue = true;
        }

        reader.ReadEndElement();
    }


    /// <summary>
    /// Writes nothing when there is no value, which leaves the element the caller opened empty. A
    /// present value is written with the invariant culture, so 12.5f becomes "12.5" and reads back
    /// through ReadXml unchanged.
    /// </summary>
    public void WriteXml(global::System.Xml.XmlWriter writer)
    {
        if (hasValue) writer.WriteString(Convert.ToString(value, CultureInfo.InvariantCulture));
    }


    /// <summary>
    /// Lets plain values be assigned directly: Amount = 12.5f produces an instance with HasValue
    /// true.
    /// </summary>
    public static implicit operator CustomNullable<T>(T value)
    {
        return new CustomNullable<T>(value);
    }
}

public static class ObjectExtensions
{
    /// <summary>
    /// Converts a boxed value to T in one of three ways. For Nullable&lt;U&gt;, null gives null and
    /// anything else is converted to U. For an enum, value must be a string and is parsed
    /// case-sensitively by name or numeric text. Any other T uses Convert.ChangeType with the
    /// invariant culture. Bad input throws from the underlying call; no default is returned.
    /// </summary>
    public static T To<T>(this object value)
    {
        var underlyingNullable = Nullable.GetUnderlyingType(typeof(T));

        if (underlyingNullable != null)
        {
            if (value == null)
                return default(T);

            // The cast unboxes the converted U into Nullable<U>, so "5" with T = int? gives 5.
            return (T)Convert.ChangeType(value, underlyingNullable, CultureInfo.InvariantCulture);
        }

        if (typeof(T).IsEnum)
        {
            // A value that is not a string fails this cast with InvalidCastException.
            return (T)Enum.Parse(typeof(T), (string)value);
        }
        else
        {
            return (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }
    }
}
