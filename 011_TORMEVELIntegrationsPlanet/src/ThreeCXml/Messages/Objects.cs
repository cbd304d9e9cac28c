/*
 * Enumerations for coded field values in 3CXml messages. Under XmlSerializer, a member with
 * XmlEnum is written and read as the attribute text instead of its member name.
 */
using System.Xml.Serialization;

namespace TORMEVEL.Integrations.Planet.ThreeCXml.Messages
{
    /// <summary>
    /// Members without XmlEnum serialize as their own names, so renaming one changes its XML text.
    /// </summary>
    public enum CardInputMethodEnum
    {
        E,
        P,
        S,
        M,
        W
    }

    public enum ResultEnum
    {
        A,
        W,
        R,
        E
    }

    public enum TypeEnum
    {
        /// <summary>
        /// Under XmlSerializer, CardRequest appears as Card-Request. Renaming this member leaves
        /// the XML text unchanged, but editing the attribute string changes it.
        /// </summary>
        [XmlEnum("Card-Request")]
        CardRequest,
        [XmlEnum("Card-Terminal")]
        CardTerminal,
        [XmlEnum("Card-Terminal-Remove")]
        CardTerminalRemove
    }

    public enum StatusTypeEnum
    {
        /// <summary>
        /// Here the XML text is a single letter; for example, TerminalPowerStatus is written as P.
        /// </summary>
        [XmlEnum("D")]
        TerminalDisplayStatus,
        [XmlEnum("C")]
        TerminalCardInsertedStatus,
        [XmlEnum("P")]
        TerminalPowerStatus,
        [XmlEnum("I")]
        OtherInformation
    }

    public enum EmvScenarioIdEnum
    {
        DT,
        DU
    }

    public enum AuthCodeInputMethodEnum
    {
        [XmlEnum("A")]
        Automatic,
        [XmlEnum("M")]
        Manual,
    }

    public enum EftSettlementTypeEnum
    {
        [XmlEnum("Sale-Terminal")]
        SaleTerminal,
        [XmlEnum("Refund-Terminal")]
        RefundTerminal,
        [XmlEnum("Sale")]
        Sale,
        [XmlEnum("Refund")]
        Refund,
        [XmlEnum("Completion")]
        Completion,
        [XmlEnum("Completion-Terminal")]
        CompletionTerminal,
        [XmlEnum("Sale-Reversal")]
        SaleReversal,
        [XmlEnum("Refund-Reversal")]
        RefundReversal,
        [XmlEnum("Completion-Reversal")]
        CompletionReversal,
    }
    public enum EftAuthorizationTypeEnum
    {
        [XmlEnum("PreAuth-Terminal")]
        PreAuthTerminal,
        [XmlEnum("Top-Up")]
        TopUp
    }
}
