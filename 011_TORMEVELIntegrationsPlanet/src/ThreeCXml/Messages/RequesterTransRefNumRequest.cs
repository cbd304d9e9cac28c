/*
 * Builds the RequesterTransRefNum request, which carries a body Type enum and card or EMV
 * identification fields. The public constructor fills four header fields after the base
 * constructor has set the header Type from the MainType attribute.
 */
using System.Xml.Serialization;

namespace TORMEVEL.Integrations.Planet.ThreeCXml.Messages;

[MainType("RequesterTransRefNum")]
public class RequesterTransRefNumRequest : Request
{
    /// <summary>
    /// This body Type is a separate field from the header Type that Request fills into
    /// MainTypeAsString. Because it is an enum, it always passes Validate.
    /// </summary>
    [Three3CXmlField("Type")]
    public TypeEnum Type { get; set; }

    [Three3CXmlField("EmvTerminalId", IsOptional = true)]
    public string EmvTerminalId { get; set; }

    [Three3CXmlField("EmvScenarioId", IsOptional = true)]
    public EmvScenarioIdEnum EmvScenarioId { get; set; }

    [Three3CXmlField("KsnCardData", IsOptional = true)]
    public string KsnCardData { get; set; }

    [Three3CXmlField("CardNumber", IsOptional = true)]
    public string CardNumber { get; set; }

    [Three3CXmlField("CardExpiryDate", IsOptional = true)]
    public string CardExpiryDate { get; set; }

    [Three3CXmlField("CardInputMethod", IsOptional = true)]
    public string CardInputMethod { get; set; }

    /// <summary>
    /// Apart from Type, this is the only body field not marked optional. Validate throws unless it
    /// is set or relaxed with SetOptional("CardStartDate", true).
    /// </summary>
    [Three3CXmlField("CardStartDate")]
    public string CardStartDate { get; set; }

    [Three3CXmlField("CardIssueNumber", IsOptional = true)]
    public string CardIssueNumber { get; set; }

    [Three3CXmlField("CardTrack1Data", IsOptional = true)]
    public string CardTrack1Data { get; set; }

    [Three3CXmlField("CardTrack2Data", IsOptional = true)]
    public string CardTrack2Data { get; set; }

    [Three3CXmlField("CardTrack3Data", IsOptional = true)]
    public string CardTrack3Data { get; set; }

    [Three3CXmlField("EmvTrack2Equivalent", IsOptional = true)]
    public string EmvTrack2Equivalent { get; set; }

    protected RequesterTransRefNumRequest()
    {
    }

    public RequesterTransRefNumRequest(string sequenceNumber, string requesterLocationId, string requesterStationId,
        string requesterTransRefNum)
        : this()
    {
        SequenceNumber = sequenceNumber;
        RequesterTransRefNum = requesterTransRefNum;
        RequesterLocationId = requesterLocationId;
        RequesterStationId = requesterStationId;
    }
}
