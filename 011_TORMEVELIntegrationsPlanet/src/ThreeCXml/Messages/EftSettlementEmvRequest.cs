/*
 * Builds an EMV settlement request whose many optional elements are mapped by Three3CXmlField;
 * only EftSettlementType, Amount and TimeStamp lack IsOptional. The four-argument constructor sets
 * the routing fields inherited from Request and clears two Specified flags, after which callers
 * set whatever fields the settlement needs. Two enum properties are paired with those flags, so
 * assigning a value, even the enum's zero value, is recorded separately from the value itself.
 * Nested elements use the TransactionUid and MarketData types, and TimeStamp is a typed view over
 * TimeStampAsString converted by base-class helpers.
 */
using System;
using System.Xml.Serialization;
using TORMEVEL.Integrations.Planet.ThreeCXml;

namespace TORMEVEL.Integrations.Planet.ThreeCXml.Messages
{
  /// <summary>
  /// Embedded request from the PSP to settle an EMV Card terminal transaction.
  /// </summary>
  [MainType("EftSettlementEmv")]
  public class EftSettlementEmvRequest : Request
  {
    #region Properties

    [Three3CXmlField("EftSettlementType")]
    public EftSettlementTypeEnum EftSettlementType { get; set; }

    [Three3CXmlField("EmvTerminalId", IsOptional = true)]
    public string EmvTerminalId { get; set; }

    /// <summary>
    /// EmvScenarioId is optional but has no Specified flag, so an untouched instance reads as the
    /// enum's zero value.
    /// </summary>
    [Three3CXmlField("EmvScenarioId", IsOptional = true)]
    public EmvScenarioIdEnum EmvScenarioId { get; set; }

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

    /// <summary>
    /// Backing field for CardInputMethod; writes go through the setter so that the flag below is
    /// kept in step.
    /// </summary>
    private CardInputMethodEnum _CardInputMethod;
    [Three3CXmlField("CardInputMethod", IsOptional = true)]
    public CardInputMethodEnum CardInputMethod
    {
      get { return _CardInputMethod; }
      // Any assignment, including the enum's zero value, marks the field as specified; this
      // property never clears the flag, which can only be reset by setting
      // CardInputMethodSpecified directly.
      set { _CardInputMethod = value; CardInputMethodSpecified = true; }
    }

    /// <summary>
    /// False until CardInputMethod is assigned, which lets callers tell an assigned zero-value enum
    /// from one never set; hidden from System.Xml.Serialization and given no field mapping.
    /// </summary>
    [XmlIgnore] public bool CardInputMethodSpecified { get; set; }

    /// <summary>
    /// Decimal, so the value is held exactly; the related AmountAuthorized, AmountVat and
    /// AmountExtra below are strings and keep whatever text the caller puts in them.
    /// </summary>
    [Three3CXmlField("Amount")]
    public decimal Amount { get; set; }

    [Three3CXmlField("Currency", IsOptional = true)]
    public string Currency { get; set; }

    /// <summary>
    /// Nested value of type TransactionUid, which carries its identifier as text plus a Type
    /// attribute.
    /// </summary>
    [Three3CXmlField("TransactionUID", IsOptional = true)]
    public TransactionUid TransactionUid { get; set; }

    /// <summary>
    /// Same pattern as CardInputMethod: the setter raises AuthCodeInputMethodSpecified, so an
    /// explicitly assigned zero value can be told from an unset one.
    /// </summary>
    private AuthCodeInputMethodEnum _AuthCodeInputMethod;
    [Three3CXmlField("AuthCodeInputMethod", IsOptional = true)]
    public AuthCodeInputMethodEnum AuthCodeInputMethod
    {
      get { return _AuthCodeInputMethod; }
      set { _AuthCodeInputMethod = value; AuthCodeInputMethodSpecified = true; }
    }

    [XmlIgnore] public bool AuthCodeInputMethodSpecified { get; set; }

    [Three3CXmlField("BankAuthCode", IsOptional = true)]
    public string BankAuthCode { get; set; }

    [Three3CXmlField("BankResultCode", IsOptional = true)]
    public string BankResultCode { get; set; }

    [Three3CXmlField("ResultReason", IsOptional = true)]
    public string ResultReason { get; set; }

    /// <summary>
    /// Raw timestamp text and the only stored timestamp; TimeStamp below parses it on read and
    /// rewrites it on set.
    /// </summary>
    [Three3CXmlField("TimeStamp")]
    public string TimeStampAsString { get; set; }

    [XmlIgnore]
    public DateTime? TimeStamp
    {
      get { return ParseDateTime(TimeStampAsString); }
      set { TimeStampAsString = DateTimeToString(value); }
    }

    /// <summary>
    /// Amount-like fields kept as strings, so their formatting and any decimal separator are
    /// entirely up to the caller.
    /// </summary>
    [Three3CXmlField("AmountAuthorized", IsOptional = true)]
    public string AmountAuthorized { get; set; }

    [Three3CXmlField("AmountVAT", IsOptional = true)]
    public string AmountVat { get; set; }

    [Three3CXmlField("AmountExtra", IsOptional = true)]
    public string AmountExtra { get; set; }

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

    /// <summary>
    /// Nested MarketData object: a Type attribute plus a list of tagged Data values.
    /// </summary>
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

    #endregion

    #region Constructor(s)

    /// <summary>
    /// Protected: outside derived types, instances come only from the four-argument constructor; it
    /// still chains implicitly to the parameterless Request constructor.
    /// </summary>
    protected EftSettlementEmvRequest()
    {
    }

    /// <summary>
    /// Copies the four arguments into inherited properties without checks, then sets both Specified
    /// flags to false, so only assignments made after construction mark CardInputMethod or
    /// AuthCodeInputMethod as given.
    /// </summary>
    public EftSettlementEmvRequest(
      string sequenceNumber,
      string requesterLocationId,
      string requesterStationId,
      string requesterTransRefNum)
      : this()
    {
      SequenceNumber = sequenceNumber;
      RequesterTransRefNum = requesterTransRefNum;
      RequesterLocationId = requesterLocationId;
      RequesterStationId = requesterStationId;
      AuthCodeInputMethodSpecified = false;
      CardInputMethodSpecified = false;
    }

    #endregion
  }
}
