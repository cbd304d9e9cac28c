/*
 * Request message tagged with main type "CardCheckEmv" that carries card and EMV data. Each
 * property becomes an XML child element through Three3CXmlField, and the public constructor sets
 * the four base Request properties.
 */
using System;
using System.Xml.Serialization;

namespace TORMEVEL.Integrations.Planet.ThreeCXml.Messages
{
    [MainType("CardCheckEmv")]
    public class CardCheckEmvRequest : Request
    {
        /// <summary>
        /// The public constructor chains to this one before it sets the base properties.
        /// </summary>
        protected CardCheckEmvRequest()
        {
        }

        // constructor with the base messge required properties as arguments
public CardCheckEmvRequest(string sequenceNumber, string requesterLocationId, string requesterStationId, string requesterTransRefNum) : this()
        {
            this.SequenceNumber = sequenceNumber;
            this.RequesterLocationId = requesterLocationId;
            this.RequesterStationId = requesterStationId;
            this.RequesterTransRefNum = requesterTransRefNum;
        }

        /// <summary>
        /// Type, CardInputMethod, CardNumber and CardExpiryDate are the only fields here left with
        /// IsOptional false; every other element is marked optional.
        /// </summary>
        [Three3CXmlField("Type")]
        public TypeEnum Type { get; set; }
        [Three3CXmlField("CardInputMethod")]
        public string CardInputMethod { get; set; }
        [Three3CXmlField("CardNumber")]
        public string CardNumber { get; set; }
        [Three3CXmlField("CardExpiryDate")]
        public string CardExpiryDate { get; set; }
        [Three3CXmlField("CardStartDate", IsOptional = true)]
        public string CardStartDate { get; set; }
        [Three3CXmlField("CardIssueNumber",IsOptional =true)]
        public string CardIssueNumber { get; set; }
        /// <summary>
        /// The three track data fields are optional, like the EMV and KSN fields below them.
        /// </summary>
        [Three3CXmlField("CardTrack1Data",IsOptional = true)]
        public string CardTrack1Data { get; set; }
        [Three3CXmlField("CardTrack2Data", IsOptional = true)]
        public string CardTrack2Data { get; set; }
        [Three3CXmlField("CardTrack3Data", IsOptional = true)]
        public string CardTrack3Data { get; set; }
        [Three3CXmlField("EmvTerminalId", IsOptional = true)]
        public string EmvTerminalId { get; set; }
        [Three3CXmlField("EmvScenarioId", IsOptional = true)]
        public string EmvScenarioId { get; set; }
        [Three3CXmlField("EmvTrack2Equivalent", IsOptional = true)]
        public string EmvTrack2Equivalent { get; set; }
        [Three3CXmlField("KsnCardData", IsOptional = true)]
        public string KsnCardData { get; set; }
    }
}
