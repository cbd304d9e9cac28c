/*
 * Builds the request that asks a terminal for its status under the EftTerminalStatus message kind.
 * The public constructor fills header fields after the base constructor has set the Type header
 * from the MainType attribute. Validate then requires SequenceNumber and EmvTerminalId to be
 * filled.
 */
using System;
using System.Xml.Serialization;

namespace TORMEVEL.Integrations.Planet.ThreeCXml.Messages;

[MainType("EftTerminalStatus")]
public class EftTerminalStatusRequest : Request
{
    /// <summary>
    /// Hides the base header of the same name. The constructor writes to this property, so the base
    /// one stays null.
    /// </summary>
    [Three3CXmlHeaderField("RequesterTransRefNum", IsOptional = true)]
    public new string RequesterTransRefNum { get; set; }

    [Three3CXmlField("StatusType")]
    public StatusTypeEnum StatusType { get; set; }

    [Three3CXmlField("EmvScenarioId", IsOptional = true)]
    public string EmvScenarioId { get; set; }

    [Three3CXmlField("EmvTerminalId")]
    public string EmvTerminalId { get; set; }

    [Three3CXmlField("TimeStamp", IsOptional = true)]
    public string TimeStampAsString { get; set; }

    [XmlIgnore]
    public DateTime? TimeStamp
    {
        get => ParseDateTime(TimeStampAsString);
        set => TimeStampAsString = DateTimeToString(value);
    }

    [Three3CXmlField("Data", IsOptional = true)]
    public string Data { get; set; }

    protected EftTerminalStatusRequest()
    {
    }

    public EftTerminalStatusRequest(string sequenceNumber, string requesterLocationId, string requesterTransRefNum)
        : this()
    {
        SequenceNumber = sequenceNumber;
        RequesterLocationId = requesterLocationId;
        RequesterTransRefNum = requesterTransRefNum;
    }
}
