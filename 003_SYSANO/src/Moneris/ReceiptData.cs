/*
 * Holds the printable details of one card transaction as flat public fields, all strings except a
 * transaction-type enum and a training flag. Nothing in the class parses, validates or formats the
 * values; callers fill the fields and read them back. clone makes an independent copy field by
 * field, and description turns the fields into labelled lines of text. getTenderString maps a
 * tender code to a display word without touching any field. Because clone and description name
 * each field by hand, a new field appears in neither until it is added to both.
 */
using Zaltavex.ChipDna.ClientLib;
namespace SYSANO.Moneris
{
    class ReceiptData
    {
        /// <summary>
        /// Resolves to the enumTransType declared in this namespace, whose 0 member is PURCHASE, so
        /// a new instance reads as PURCHASE until it is set.
        /// </summary>
        public enumTransType transtype;
        /// <summary>
        /// status and tender are kept as raw text; getTenderString can turn a tender code into a
        /// display word, but nothing stores that word back here.
        /// </summary>
        public string status;
        public string tender;

        /// <summary>
        /// Defaults to false on a new instance; description prints it as True or False.
        /// </summary>
        public bool training;
        public string merchantname;
        public string MerchantAdd1;
        public string MerchantAdd2;
        /// <summary>
        /// Stored as given; neither clone nor description alters it, so description's output holds
        /// the same text that was assigned.
        /// </summary>
        public string PAN;
        public string CardholderName;
        public string entrymode;
        /// <summary>
        /// Plain text only: nothing in this class picks the English or French trailer lines
        /// according to it.
        /// </summary>
        public string Language;
        public string transDate;
        public string transTime;
        public string ClerkID;
        public string invoiceNum;
        public string promocode;
        public string receiptNum;
        public string refNum;
        /// <summary>
        /// The amount fields are text, and nothing in this class adds them up, so TotalAmt is not
        /// derived from transAmt, tipAmt, cashback or surcharge and has to be set by the caller
        /// like every other field.
        /// </summary>
        public string transAmt;
        public string tipAmt;
        public string tipLineinc;
        public string TotalAmt;
        public string cashback;
        public string surcharge;
        // update when redeem
        public string origionalref;
        public string benefitAmt;
        public string pointEarned;
        public string newTotal;
        public string balancedue;
        public string cardBalance;
        public string BounsCode;
        public string bounsDesc;
        public string ernexrefnum;

        //voucher
        public string hstresText;
        public string voucherHeader;
        public string voucherText;
        public string voucherType;
        public string VoucherNum;
        public string redeemed;
        public string lifetimepoint;
        public string equivalentAmt;
        public string paidbygift;
        public string paidbyloyalty;
        public string balancepaidewith;
        public string ernexbatch;
        public string ernexterminalid;

        //emv data
        public string emvApplabel;
        /// <summary>
        /// The EMV values are opaque text; clone copies all of them, including emvApplabel, which
        /// description does not print.
        /// </summary>
        public string emvappname;
        public string emvaid;
        public string emvarqc;
        public string emvTVRAC1;
        public string emvTVRAC2;
        public string emvTSIAC1;
        public string emvTSIAC2;
        public string emvFinalAC;
        public string autocode;
        public string hstRescode;
        public string hstIsocode;
        public string CVMinc;

        /// <summary>
        /// Fields such as tipLineinc, CVMinc, signlineinc, manualopt, DeviceTypeinc and DCCOptinflg
        /// are strings rather than bools, so any test on them has to compare text.
        /// </summary>
        public string signlineinc;

        /// <summary>
        /// Statement lines and the two sets of four trailer lines are independent fields; none is
        /// filled from another here.
        /// </summary>
        public string statement1;
        public string statement2;
        public string statement3;
        public string engTrailer1;
        public string engTrailer2;
        public string engTrailer3;
        public string engTrailer4;
        public string freTrailer1;
        public string freTrailer2;
        public string freTrailer3;
        public string freTrailer4;

        public string terminalID;
        public string transSEQ;
        public string taxreg1;
        public string taxlabel;
        public string taxreg2;
        public string taxAmthst;
        public string taxAmtgst;
        public string manualopt;

        /// <summary>
        /// Rate, markup, sign, currency and converted amount are all text, and no calculation links
        /// them in this class.
        /// </summary>
        public string DeviceTypeinc;
        public string DCClookupRate;
        public string DCCRateMarkup;
        public string DCCMarkupSign;
        public string DCCCurrency;
        public string DCCAmt;
        public string DCCOptinflg;
        public string Agreement1;
        public string Agreement2;
        public string Agreement3;
        public string Agreement4;
        // Moneris requirement
        public string DCCAgreement1;
        public string DCCAgreement2;
        public string DCCAgreement3;
        public string DCCAgreement4;
        public string DCCAgreement5;
        public string DCCAgreement6;

        public string entryPWD;
        /// <summary>
        /// Returns a new instance with every field assigned from this one. All fields are strings,
        /// a bool or an enum, so reassigning a field on either object never changes the other.
        /// </summary>
        public ReceiptData clone()
        {
            // Starts from a blank instance, so any field left out of the assignments below keeps
            // its default: null for strings, false for training, and PURCHASE for transtype.
            ReceiptData clonedata = new ReceiptData();
            clonedata.autocode = this.autocode;
            clonedata.status = this.status;
            clonedata.transtype = this.transtype;
            clonedata.transDate = this.transDate;
            clonedata.transTime = this.transTime;
            clonedata.tender = this.tender;
            clonedata.TotalAmt = this.TotalAmt;
            clonedata.transAmt = this.transAmt;
            clonedata.tipAmt = this.tipAmt;
            clonedata.taxAmthst = this.taxAmthst;
            clonedata.taxAmtgst = this.taxAmtgst;
            clonedata.PAN = this.PAN;
            clonedata.entrymode = this.entrymode;
            clonedata.CardholderName = this.CardholderName;
            clonedata.ClerkID = this.ClerkID;
            clonedata.refNum = this.refNum;
            clonedata.transSEQ = this.transSEQ;
            clonedata.invoiceNum = this.invoiceNum;
            clonedata.promocode = this.promocode;
            clonedata.hstRescode = this.hstRescode;
            clonedata.hstIsocode = this.hstIsocode;
            clonedata.terminalID = this.terminalID;

            clonedata.training = this.training;
            clonedata.manualopt = this.manualopt;
            clonedata.merchantname = this.merchantname;
            clonedata.MerchantAdd1 = this.MerchantAdd1;
            clonedata.MerchantAdd2 = this.MerchantAdd2;
            clonedata.receiptNum = this.receiptNum;
            clonedata.Language = this.Language;
            clonedata.taxreg1 = this.taxreg1;
            clonedata.taxlabel = this.taxlabel;
            clonedata.taxreg2 = this.taxreg2;
            clonedata.DeviceTypeinc = this.DeviceTypeinc;
            clonedata.DCClookupRate = this.DCClookupRate;
            clonedata.DCCRateMarkup = this.DCCRateMarkup;
            clonedata.DCCMarkupSign = this.DCCMarkupSign;
            clonedata.DCCCurrency = this.DCCCurrency;
            clonedata.DCCAmt = this.DCCAmt;
            clonedata.DCCOptinflg = this.DCCOptinflg;
            clonedata.Agreement1 = this.Agreement1;
            clonedata.Agreement2 = this.Agreement2;
            clonedata.Agreement3 = this.Agreement3;
            clonedata.Agreement4 = this.Agreement4;
            clonedata.DCCAgreement1 = this.DCCAgreement1;
            clonedata.DCCAgreement2 = this.DCCAgreement2;
            clonedata.DCCAgreement3 = this.DCCAgreement3;
            clonedata.DCCAgreement4 = this.DCCAgreement4;
            clonedata.DCCAgreement5 = this.DCCAgreement5;
            clonedata.DCCAgreement6 = this.DCCAgreement6;
            clonedata.entryPWD = this.entryPWD;
            clonedata.tipLineinc = this.tipLineinc;

            clonedata.emvApplabel = this.emvApplabel;
            clonedata.emvappname = this.emvappname;
            clonedata.emvaid = this.emvaid;
            clonedata.emvarqc = this.emvarqc;
            clonedata.emvTVRAC1 = this.emvTVRAC1;
            clonedata.emvTVRAC2 = this.emvTVRAC2;
            clonedata.emvTSIAC1 = this.emvTSIAC1;
            clonedata.emvTSIAC2 = this.emvTSIAC2;
            clonedata.emvFinalAC = this.emvFinalAC;
            // Repeats the assignment made a few lines above with the same value, so the copy is
            // the same either way.
            clonedata.hstRescode = this.hstRescode;
            clonedata.hstIsocode = this.hstIsocode;
            clonedata.CVMinc = this.CVMinc;

            clonedata.signlineinc = this.signlineinc;

            clonedata.statement1 = this.statement1;
            clonedata.statement2 = this.statement2;
            clonedata.statement3 = this.statement3;
            clonedata.engTrailer1 = this.engTrailer1;
            clonedata.engTrailer2 = this.engTrailer2;
            clonedata.engTrailer3 = this.engTrailer3;
            clonedata.engTrailer4 = this.engTrailer4;
            clonedata.freTrailer1 = this.freTrailer1;
            clonedata.freTrailer2 = this.freTrailer2;
            clonedata.freTrailer3 = this.freTrailer3;
            clonedata.freTrailer4 = this.freTrailer4;

            clonedata.cashback = this.cashback;
            clonedata.surcharge = this.surcharge;
            clonedata.origionalref = this.origionalref;
            clonedata.benefitAmt = this.benefitAmt;
            clonedata.pointEarned = this.pointEarned;
            clonedata.newTotal = this.newTotal;
            clonedata.balancedue = this.balancedue;
            clonedata.cardBalance = this.cardBalance;
            clonedata.BounsCode = this.BounsCode;
            clonedata.bounsDesc = this.bounsDesc;
            clonedata.ernexrefnum = this.ernexrefnum;
            clonedata.hstresText = this.hstresText;
            clonedata.voucherHeader = this.voucherHeader;
            clonedata.voucherText = this.voucherText;
            clonedata.voucherType = this.voucherType;
            clonedata.VoucherNum = this.VoucherNum;
            clonedata.redeemed = this.redeemed;
            clonedata.lifetimepoint = this.lifetimepoint;
            clonedata.equivalentAmt = this.equivalentAmt;
            clonedata.paidbygift = this.paidbygift;
            clonedata.paidbyloyalty = this.paidbyloyalty;
            clonedata.balancepaidewith = this.balancepaidewith;
            clonedata.ernexbatch = this.ernexbatch;
            clonedata.ernexterminalid = this.ernexterminalid;

            // The copy shares string instances with this object, which cannot leak changes because
            // strings are never modified in place.
            return clonedata;
        }

        /// <summary>
        /// Builds the text by repeated concatenation, one line per field in the form label, colon,
        /// value, comma and CRLF. A null string field leaves nothing after the colon; for example,
        /// status set to A yields the line status:A, followed by CRLF. Each step creates a new
        /// string, so the work grows with the total length of the text.
        /// </summary>
        public string description()
        {
            // The first line names the class; every later line carries one field.
            string info = "ReceiptData \r\n";
            // Concatenating the enum calls its ToString, which gives the member name, such as
            // REFUND for value 3, or the bare number for a value with no member.
            info = info + "transtype" + this.transtype + ",\r\n";
            info = info + "status:" + this.status + ",\r\n";
            info = info + "tender:" + this.tender + ",\r\n";
            // The explicit ToString on the bool yields True or False.
            info = info + "training:" + this.training.ToString() + ",\r\n";
            info = info + "merchantname:" + this.merchantname + ",\r\n";
            info = info + "MerchantAdd1:" + this.MerchantAdd1 + ",\r\n";
            info = info + "MerchantAdd2:" + this.MerchantAdd2 + ",\r\n";
            info = info + "PAN:" + this.PAN + ",\r\n";
            info = info + "CardholderName:" + this.CardholderName + ",\r\n";
            info = info + "entrymode:" + this.entrymode + ",\r\n";
            info = info + "Language:" + this.Language + ",\r\n";
            info = info + "transDate:" + this.transDate + ",\r\n";
            info = info + "transTime:" + this.transTime + ",\r\n";
            info = info + "ClerkID:" + this.ClerkID + ",\r\n";
            info = info + "invoiceNum:" + this.invoiceNum + ",\r\n";
            info = info + "promocode:" + this.promocode + ",\r\n";
            info = info + "receiptNum:" + this.receiptNum + ",\r\n";
            info = info + "refNum:" + this.refNum + ",\r\n";
            info = info + "transAmt:" + this.transAmt + ",\r\n";
            info = info + "tipAmt:" + this.tipAmt + ",\r\n";
            info = info + "tipLineinc:" + this.tipLineinc + ",\r\n";
            info = info + "TotalAmt:" + this.TotalAmt + ",\r\n";
            info = info + "TotalAmt:" + this.TotalAmt + ",\r\n";

            info = info + "emvappname:" + this.emvappname + ",\r\n";
            info = info + "emvaid:" + this.emvaid + ",\r\n";
            info = info + "emvarqc:" + this.emvarqc + ",\r\n";
            info = info + "emvTVRAC1:" + this.emvTVRAC1 + ",\r\n";
            info = info + "emvTVRAC2:" + this.emvTVRAC2 + ",\r\n";
            info = info + "emvTSIAC1:" + this.emvTSIAC1 + ",\r\n";
            info = info + "emvTSIAC2:" + this.emvTSIAC2 + ",\r\n";
            info = info + "emvFinalAC:" + this.emvFinalAC + ",\r\n";
            info = info + "autocode:" + this.autocode + ",\r\n";
            info = info + "hstRescode:" + this.hstRescode + ",\r\n";
            info = info + "hstIsocode:" + this.hstIsocode + ",\r\n";
            info = info + "CVMinc:" + this.CVMinc + ",\r\n";

            info = info + "signlineinc:" + this.signlineinc + ",\r\n";
            info = info + "statement1:" + this.statement1 + ",\r\n";
            info = info + "statement2:" + this.statement2 + ",\r\n";
            info = info + "statement3:" + this.statement3 + ",\r\n";
            info = info + "engTrailer1:" + this.engTrailer1 + ",\r\n";
            info = info + "engTrailer2:" + this.engTrailer2 + ",\r\n";
            info = info + "engTrailer3:" + this.engTrailer3 + ",\r\n";
            info = info + "engTrailer4:" + this.engTrailer4 + ",\r\n";
            info = info + "freTrailer1:" + this.freTrailer1 + ",\r\n";
            info = info + "freTrailer2:" + this.freTrailer2 + ",\r\n";
            info = info + "freTrailer3:" + this.freTrailer3 + ",\r\n";
            info = info + "freTrailer4:" + this.freTrailer4 + ",\r\n";

            info = info + "terminalID:" + this.terminalID + ",\r\n";
            info = info + "transSEQ:" + this.transSEQ + ",\r\n";
            info = info + "taxreg1:" + this.taxreg1 + ",\r\n";
            info = info + "taxlabel:" + this.taxlabel + ",\r\n";
            info = info + "taxreg2:" + this.taxreg2 + ",\r\n";
            info = info + "taxAmthst:" + this.taxAmthst + ",\r\n";
            info = info + "taxAmtgst:" + this.taxAmtgst + ",\r\n";
            info = info + "manualopt:" + this.manualopt + ",\r\n";

            info = info + "DeviceTypeinc:" + this.DeviceTypeinc + ",\r\n";
            info = info + "DCClookupRate:" + this.DCClookupRate + ",\r\n";
            info = info + "DCCRateMarkup:" + this.DCCRateMarkup + ",\r\n";
            info = info + "DCCMarkupSign:" + this.DCCMarkupSign + ",\r\n";
            info = info + "DCCCurrency:" + this.DCCCurrency + ",\r\n";
            info = info + "DCCAmt:" + this.DCCAmt + ",\r\n";
            info = info + "DCCOptinflg:" + this.DCCOptinflg + ",\r\n";
            info = info + "Agreement1:" + this.Agreement1 + ",\r\n";
            info = info + "Agreement2:" + this.Agreement2 + ",\r\n";
            info = info + "Agreement3:" + this.Agreement3 + ",\r\n";
            info = info + "Agreement4:" + this.Agreement4 + ",\r\n";
            info = info + "DCCAgreement1:" + this.DCCAgreement1 + ",\r\n";
            info = info + "DCCAgreement2:" + this.DCCAgreement2 + ",\r\n";
            info = info + "DCCAgreement3:" + this.DCCAgreement3 + ",\r\n";
            info = info + "DCCAgreement4:" + this.DCCAgreement4 + ",\r\n";
            info = info + "DCCAgreement5:" + this.DCCAgreement5 + ",\r\n";
            info = info + "DCCAgreement6:" + this.DCCAgreement6 + ",\r\n";
            info = info + "entryPWD:" + this.entryPWD + ",\r\n";

            info = info + "cashback:" + this.cashback + ",\r\n";
            info = info + "surcharge:" + this.surcharge + ",\r\n";
            info = info + "origionalref:" + this.origionalref + ",\r\n";
            info = info + "benefitAmt:" + this.benefitAmt + ",\r\n";
            info = info + "pointEarned:" + this.pointEarned + ",\r\n";
            info = info + "newTotal:" + this.newTotal + ",\r\n";
            info = info + "balancedue:" + this.balancedue + ",\r\n";
            info = info + "cardBalance:" + this.cardBalance + ",\r\n";
            info = info + "BounsCode:" + this.BounsCode + ",\r\n";
            info = info + "bounsDesc:" + this.bounsDesc + ",\r\n";
            info = info + "ernexrefnum:" + this.ernexrefnum + ",\r\n";
            info = info + "hstresText:" + this.hstresText + ",\r\n";

            info = info + "voucherHeader:" + this.voucherHeader + ",\r\n";
            info = info + "voucherText:" + this.voucherText + ",\r\n";
            info = info + "voucherType:" + this.voucherType + ",\r\n";
            info = info + "VoucherNum:" + this.VoucherNum + ",\r\n";
            info = info + "redeemed:" + this.redeemed + ",\r\n";
            info = info + "lifetimepoint:" + this.lifetimepoint + ",\r\n";
            info = info + "equivalentAmt:" + this.equivalentAmt + ",\r\n";
            info = info + "paidbyloyalty:" + this.paidbyloyalty + ",\r\n";
            info = info + "balancepaidewith:" + this.balancepaidewith + ",\r\n";
            info = info + "ernexbatch:" + this.ernexbatch + ",\r\n";
            info = info + "ernexterminalid:" + this.ernexterminalid + ",\r\n";
            info = info + "paidbygift:" + this.paidbygift + ",\r\n";

            // The text always ends with a comma and CRLF after its last field.
            return info;
        }

        /// <summary>
        /// Maps an exact tender code to a display word: each of "1" to "5" gives Credit, and
        /// anything else gives an empty string, including an empty string, a padded value such as "
        /// 1" and "6". It reads and changes no field, so its result has to be stored by the caller
        /// if wanted.
        /// </summary>
        public string getTenderString(string value)
        {
            switch (value)
            {
                case "1":
                    return "Credit";
                case "2":
                    return "Credit";
                case "3":
                    return "Credit";
                case "4":
                    return "Credit";
                case "5":
                    return "Credit";
                // Also catches null, since a switch on a null string matches none of the string
                // cases.
                default:
                    return "";
            }
        }
    }
}
