/*
 * Names the message categories, and each XmlEnum attribute gives the XML text written and read for
 * that member. Members are declared in alphabetical order of their XML text, and no member sets a
 * numeric value, so values run upward from Abort at zero.
 */
using System.Xml.Serialization;

namespace TORMEVEL.Integrations.WestPay.Protocols.Epas.Messaging
{
    /// <summary>
    /// XmlSerializer uses the attribute text, so a member can be renamed without changing the XML,
    /// while editing an attribute string changes the format.
    /// </summary>
    public enum EpasMessageCategory
    {
        [XmlEnum("a_category_abort")]
        Abort,
        
        [XmlEnum("a_category_admin")]
        Admin,
        
        [XmlEnum("a_category_balance_inquiry")]
        BalanceInquiry,
        
        [XmlEnum("a_category_batch")]
        Batch,
        
        [XmlEnum("a_category_card_acquisition")]
        CardAcquisition,
        
        /// <summary>
        /// These three member names spell out in full what the XML text shortens to the cr prefix.
        /// </summary>
        [XmlEnum("a_category_cr_apdu")]
        CardReaderAPDU,
        
        [XmlEnum("a_category_cr_init")]
        CardReaderInit,
        
        [XmlEnum("a_category_cr_power_off")]
        CardReaderPowerOff,
        
        [XmlEnum("a_category_diagnosis")]
        Diagnosis,
        
        [XmlEnum("a_category_display")]
        Display,
        
        [XmlEnum("a_category_enable_service")]
        EnableService,
        
        [XmlEnum("a_category_event")]
        Event,
        
        [XmlEnum("a_category_get_totals")]
        GetTotals,
        
        [XmlEnum("a_category_input")]
        Input,
        
        [XmlEnum("a_category_input_update")]
        InputUpdate,
        
        [XmlEnum("a_category_login")]
        Login,
        
        [XmlEnum("a_category_logout")]
        Logout,
        
        [XmlEnum("a_category_loyalty")]
        Loyalty,
        
        [XmlEnum("a_category_payment")]
        Payment,
        
        [XmlEnum("a_category_pin")]
        PIN,
        
        [XmlEnum("a_category_print")]
        Print,
        
        [XmlEnum("a_category_reconciliation")]
        Reconciliation,
        
        [XmlEnum("a_category_reversal")]
        Reversal,
        
        [XmlEnum("a_category_sound")]
        Sound,
        
        [XmlEnum("a_category_stored_value")]
        StoredValue,
        
        [XmlEnum("a_category_transaction_status")]
        TransactionStatus,
        
        [XmlEnum("a_category_transmit")]
        Transmit,
    }
}
