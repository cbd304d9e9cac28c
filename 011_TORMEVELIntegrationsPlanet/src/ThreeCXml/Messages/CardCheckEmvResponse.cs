/*
 * Holds the PSP's reply to a card check as flat string fields, each mapped to a named element by
 * its Three3CXmlField attribute, on top of the inherited Response base. Only the timestamp has a
 * typed view. TimeStamp converts to and from TimeStampAsString through the base-class
 * ParseDateTime and DateTimeToString helpers, so the string is the single stored value and both
 * views always agree.
 */
using System;
using System.Xml.Serialization;
using TORMEVEL.Integrations.Planet.ThreeCXml;

namespace TORMEVEL.Integrations.Planet.ThreeCXml.Messages
{
    /// <summary>
    /// Simple response from the PSP to check whether a Card transaction will be successful.
    /// </summary>
    [MainType("CardCheckEmv")]
    public class CardCheckEmvResponse : Response
    {
        #region Properties

        [Three3CXmlField("Type")]
        public String Type { get; set; }

        [Three3CXmlField("Result")]
        public String Result { get; set; }

        [Three3CXmlField("ResultReason")]
        public String ResultReason { get; set; }
        
        [Three3CXmlField("CardNumber")]
        public String CardNumber { get; set; }

        [Three3CXmlField("CardInputMethod")]
        public String CardInputMethod { get; set; }

        [Three3CXmlField("Token")]
        public String Token { get; set; }

        [Three3CXmlField("CardExpiryDate")]
        public String CardExpiryDate { get; set; }

        [Three3CXmlField("CardSchemeId")]
        public String CardSchemeId { get; set; }

        [Three3CXmlField("CardSchemeName")]
        public String CardSchemeName { get; set; }

        [Three3CXmlField("CardFunctionId")]
        public String CardFunctionId { get; set; }

        [Three3CXmlField("CardFunctionName")]
        public String CardFunctionName { get; set; }

        [Three3CXmlField("CardInvoiceCompanyId")]
        public String CardInvoiceCompanyId { get; set; }

        [Three3CXmlField("CardInvoiceCompanyName")]
        public String CardInvoiceCompanyName { get; set; }

        [Three3CXmlField("EmvApplicationId")]
        public String EmvApplicationId { get; set; }

        [Three3CXmlField("CardIssueNumber")]
        public String CardIssueNumber { get; set; }

        [Three3CXmlField("Message")]
        public String Message { get; set; }

        /// <summary>
        /// Receives the raw TimeStamp element text; the typed TimeStamp property below reads and
        /// writes through it and stores nothing of its own.
        /// </summary>
        [Three3CXmlField("TimeStamp")]
        public String TimeStampAsString { get; set; }

        /// <summary>
        /// Kept out of System.Xml.Serialization and given no Three3CXmlField mapping, so only the
        /// string form is mapped to the element.
        /// </summary>
        [XmlIgnore]
        public DateTime? TimeStamp
        {
            get { return ParseDateTime(TimeStampAsString); }
            set { TimeStampAsString = DateTimeToString(value); }
        }

        #endregion

        #region Constructor

        public CardCheckEmvResponse()
            : base()
        {
        }

        #endregion
    }
}
