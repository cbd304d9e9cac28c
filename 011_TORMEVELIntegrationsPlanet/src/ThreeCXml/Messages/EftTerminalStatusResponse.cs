/*
 * Holds the terminal's answer to an EftTerminalStatus request: identity, status code and message,
 * card data, offline transaction fields and a nested block of software and network details.
 * Date-like fields are stored as raw strings bound to XML. Each is paired with a DateTime? view
 * marked XmlIgnore that parses or writes the string on every access. The nested DataObject is
 * mapped with the same field attribute, so its fields sit one level below the top-level ones.
 */
using System;
using System.Xml.Serialization;

namespace TORMEVEL.Integrations.Planet.ThreeCXml.Messages;

/// <summary>
/// Shares its MainType name with EftTerminalStatusRequest, so the request and the reply carry the
/// same message kind.
/// </summary>
[MainType("EftTerminalStatus")]
public class EftTerminalStatusResponse : Response
{
    [Three3CXmlField("EmvTerminalId")]
    public string EmvTerminalId { get; set; }

    [Three3CXmlField("EmvTerminalRefManufacturer")]
    public string EmvTerminalRefManufacturer { get; set; }

    /// <summary>
    /// Kept as a string, unlike the StatusTypeEnum on the request, so any status type the terminal
    /// returns is accepted without enum parsing.
    /// </summary>
    [Three3CXmlField("StatusType")]
    public string StatusType { get; set; }

    [Three3CXmlField("StatusCode")]
    public string StatusCode { get; set; }

    [Three3CXmlField("StatusMessage", IsOptional = true)]
    public string StatusMessage { get; set; }

    /// <summary>
    /// Optional nested block that stays null when not assigned, so callers must check it before
    /// reading its fields or dates.
    /// </summary>
    [Three3CXmlField("Data", IsOptional = true)]
    public DataObject Data { get; set; }

    [Three3CXmlField("Data1", IsOptional = true)]
    public string Data1 { get; set; }

    [Three3CXmlField("Data2", IsOptional = true)]
    public string Data2 { get; set; }

    [Three3CXmlField("CardNumber", IsOptional = true)]
    public string CardNumber { get; set; }

    [Three3CXmlField("CardExpiryDate", IsOptional = true)]
    public string CardExpiryDate { get; set; }

    [Three3CXmlField("TimeStamp", IsOptional = true)]
    public string TimeStampAsString { get; set; }

    [XmlIgnore]
    public DateTime? TimeStamp
    {
        get => ParseDateTime(TimeStampAsString);
        set => TimeStampAsString = DateTimeToString(value);
    }

    [Three3CXmlField("Token", IsOptional = true)]
    public string Token { get; set; }

    [Three3CXmlField("CardTrack1Data", IsOptional = true)]
    public string CardTrack1Data { get; set; }

    [Three3CXmlField("CardTrack2Data", IsOptional = true)]
    public string CardTrack2Data { get; set; }

    [Three3CXmlField("CardTrack3Data", IsOptional = true)]
    public string CardTrack3Data { get; set; }

    /// <summary>
    /// Both offline fields are marked required yet kept as raw strings, so their content is passed
    /// through without interpretation.
    /// </summary>
    [Three3CXmlField("TransOfflinePending")]
    public string TransOfflinePending { get; set; }

    [Three3CXmlField("TransOfflineError")]
    public string TransOfflineError { get; set; }

    /// <summary>
    /// DataObject has no base type, so its ParseDateTime and DateTimeToString calls resolve to
    /// static helpers reachable from the enclosing response type.
    /// </summary>
    public class DataObject
    {
        [Three3CXmlField("SoftwareVersion")]
        public string SoftwareVersion { get; set; }

        [Three3CXmlField("SoftwarePackage")]
        public string SoftwarePackage { get; set; }

        [Three3CXmlField("ServiceRequestsTime")]
        public string ServiceRequestsTimeAsString { get; set; }

        [XmlIgnore]
        public DateTime? ServiceRequestsTime
        {
            get => ParseDateTime(ServiceRequestsTimeAsString);
            set => ServiceRequestsTimeAsString = DateTimeToString(value);
        }

        [Three3CXmlField("Language")]
        public string Language { get; set; }

        [Three3CXmlField("TerminalIp")]
        public string TerminalIp { get; set; }

        [Three3CXmlField("TerminalIpMask")]
        public string TerminalIpMask { get; set; }

        [Three3CXmlField("TerminalIpGw")]
        public string TerminalIpGw { get; set; }

        [Three3CXmlField("TerminalIpDns")]
        public string TerminalIpDns { get; set; }

        [Three3CXmlField("TerminalIpDns1")]
        public string TerminalIpDns1 { get; set; }

        [Three3CXmlField("TmsServerIp1")]
        public string TmsServerIp1 { get; set; }

        [Three3CXmlField("TmsServerPort1")]
        public string TmsServerPort1 { get; set; }

        [Three3CXmlField("RebootReason")]
        public string RebootReason { get; set; }

        [Three3CXmlField("RebootDate")]
        public string RebootDateAsString { get; set; }

        [XmlIgnore]
        public DateTime? RebootDate
        {
            get => ParseDateTime(RebootDateAsString);
            set => RebootDateAsString = DateTimeToString(value);
        }

        [Three3CXmlField("RestartReason")]
        public string RestartReason { get; set; }

        [Three3CXmlField("RestartDate")]
        public string RestartDateAsString { get; set; }

        [XmlIgnore]
        public DateTime? RestartDate
        {
            get => ParseDateTime(RestartDateAsString);
            set => RestartDateAsString = DateTimeToString(value);
        }
    }
}
