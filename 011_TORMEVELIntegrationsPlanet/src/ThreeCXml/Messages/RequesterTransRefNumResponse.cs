/*
 * Describes the response body whose header Type is RequesterTransRefNum. The base constructor
 * reads the MainType attribute and copies its text into MainTypeAsString. Each property carries
 * its XML element name in Three3CXmlField, and the base IsValid walks these properties together
 * with the header properties. Only Type is required here; every other field is optional unless
 * SetOptional(name, false) is called on an instance.
 */
namespace TORMEVEL.Integrations.Planet.ThreeCXml.Messages
{
    [MainType("RequesterTransRefNum")]
    public class RequesterTransRefNumResponse : Response
    {
        /// <summary>
        /// Required, but as a non-nullable enum it always has a value: a fresh instance holds
        /// CardRequest, whose ToString is non-empty, so IsValid never rejects it.
        /// </summary>
        [Three3CXmlField("Type")]
        public TypeEnum Type { get; set; }

        /// <summary>
        /// Optional strings pass IsValid when null or empty. After SetOptional("EmvTerminalId",
        /// false) on an instance, a null or empty value makes IsValid throw
        /// ThreeCXmlMessageException.
        /// </summary>
        [Three3CXmlField("EmvTerminalId", IsOptional = true)]
        public string EmvTerminalId { get; set; }

        [Three3CXmlField("CardNumber", IsOptional = true)]
        public string CardNumber { get; set; }

        [Three3CXmlField("Token", IsOptional = true)]
        public string Token { get; set; }

        [Three3CXmlField("CardExpiryDate", IsOptional = true)]
        public string CardExpiryDate { get; set; }

        [Three3CXmlField("CardStartDate", IsOptional = true)]
        public string CardStartDate { get; set; }

        [Three3CXmlField("CardIssueNumber", IsOptional = true)]
        public string CardIssueNumber { get; set; }

        [Three3CXmlField("CardFunctionId", IsOptional = true)]
        public string CardFunctionId { get; set; }

        [Three3CXmlField("CardFunctionName", IsOptional = true)]
        public string CardFunctionName { get; set; }

        [Three3CXmlField("CardInvoiceCompanyId", IsOptional = true)]
        public string CardInvoiceCompanyId { get; set; }

        [Three3CXmlField("CardInvoiceCompanyName", IsOptional = true)]
        public string CardInvoiceCompanyName { get; set; }

        /// <summary>
        /// Optional but non-nullable, so an unset value still reads as E, the first member, and
        /// cannot be told apart from an explicit E.
        /// </summary>
        [Three3CXmlField("CardInputMethod", IsOptional = true)]
        public CardInputMethodEnum CardInputMethod { get; set; }

        /// <summary>
        /// As with CardInputMethod, an unset Result reads as A, the first member.
        /// </summary>
        [Three3CXmlField("Result", IsOptional = true)]
        public ResultEnum Result { get; set; }

        [Three3CXmlField("ResultReason", IsOptional = true)]
        public string ResultReason { get; set; }

        [Three3CXmlField("CardSchemeId", IsOptional = true)]
        public string CardSchemeId { get; set; }

        [Three3CXmlField("CardSchemeName", IsOptional = true)]
        public string CardSchemeName { get; set; }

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

        /// <summary>
        /// The XML name DCCFlag differs in case from the property name. SetOptional and the
        /// override map key on the C# name, so SetOptional("DccFlag", ...) works, while
        /// SetOptional("DCCFlag", ...) throws because GetProperty is case-sensitive.
        /// </summary>
        [Three3CXmlField("DCCFlag", IsOptional = true)]
        public string DccFlag { get; set; }

        /// <summary>
        /// Amounts, rates and currencies stay strings here; neither this class nor IsValid parses
        /// them or checks their range, and IsValid tests only for empty text.
        /// </summary>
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

        /// <summary>
        /// As with DCCFlag, the XML name CVV2 differs from the property name Cvv2, so pass "Cvv2"
        /// to SetOptional.
        /// </summary>
        [Three3CXmlField("CVV2", IsOptional = true)]
        public string Cvv2 { get; set; }

        /// <summary>
        /// The only field whose type is neither string nor enum. Because it is optional, IsValid
        /// skips it unless it is made required; in that case IsValid uses MarketData's ToString and
        /// fails only when the value is null or that text is empty.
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

        /// <summary>
        /// The same name mismatch applies to OriginalRTRN, COFIndicator, MITType, SCATransRef,
        /// SCAExemptionInd and TdsDSTransID below, so use the C# property names with SetOptional.
        /// </summary>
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
}
