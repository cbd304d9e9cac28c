/*
 * Carries the result of one payment transaction as public fields, all strings except a
 * transaction-type enum and two flags. clone gives an independent copy, description renders the
 * fields as labelled lines, and getJson renders them as JSON object text built by concatenation.
 * Nothing here parses or checks values, so amounts, dates and codes pass through exactly as set.
 */
namespace SYSANO.Moneris {
    class TransResponse {
        public string status;

        /// <summary>
        /// A new instance starts at value 0, the PURCHASE member.
        /// </summary>
        public enumTransType transtype;
        public string transDate;
        public string tranTime;
        public string tender;
        /// <summary>
        /// The amounts are text, and totalAmount is not computed from transAmount, tip, cashback or
        /// surcharge anywhere in this class.
        /// </summary>
        public string totalAmount;
        public string transAmount;
        public string tip;
        public string cashback;
        public string surcharge;
        public string taxhst;
        public string taxpst;


        public string totalpaid;
        public string balancedue;
        /// <summary>
        /// Set on its own; nothing here derives it from balancedue or totalpaid.
        /// </summary>
        public bool balancePaided;
        public string PAN;
        public string entrymode;
        public string cardBrand;
        public string clerkID;
        public string RefNum;
        public string seqnumber;
        public string invoiceNum;
        public string promoCode;
        public string authcode;

        public string rescode;
        public string ISOCode;
        public string ResText;


        public string TerminalID;
        public bool training;

        public string noCardopt;
        /// <summary>
        /// Assigns every field to a new instance. All fields are strings, bools or an enum, so
        /// later reassignment on either object does not affect the other. authcode and balancedue
        /// are each assigned twice with the same value.
        /// </summary>
        public TransResponse clone() {
            TransResponse clonedata = new TransResponse();
            clonedata.authcode = this.authcode;
            clonedata.balancedue = this.balancedue;
            clonedata.status = this.status;
            clonedata.transtype = this.transtype;
            clonedata.transDate = this.transDate;
            clonedata.tranTime = this.tranTime;
            clonedata.tender = this.tender;
            clonedata.totalAmount = this.totalAmount;
            clonedata.transAmount = this.transAmount;
            clonedata.tip = this.tip;
            clonedata.cashback = this.cashback;
            clonedata.surcharge = this.surcharge;
            clonedata.taxhst = this.taxhst;
            clonedata.taxpst = this.taxpst;
            clonedata.totalpaid = this.totalpaid;
            clonedata.balancedue = this.balancedue;
            clonedata.balancePaided = this.balancePaided;
            clonedata.PAN = this.PAN;
            clonedata.entrymode = this.entrymode;
            clonedata.cardBrand = this.cardBrand;
            clonedata.clerkID = this.clerkID;
            clonedata.RefNum = this.RefNum;
            clonedata.seqnumber = this.seqnumber;
            clonedata.invoiceNum = this.invoiceNum;
            clonedata.promoCode = this.promoCode;
            clonedata.authcode = this.authcode;
            clonedata.rescode = this.rescode;
            clonedata.ISOCode = this.ISOCode;
            clonedata.ResText = this.ResText;
            clonedata.TerminalID = this.TerminalID;
            clonedata.training = this.training;
            clonedata.noCardopt = this.noCardopt;
            return clonedata;
        }
        /// <summary>
        /// Behaves like the method of the same name in ReceiptData: exact codes "1" through "5"
        /// give Credit, and anything else, null included, gives an empty string. No field is read
        /// or changed.
        /// </summary>
        public string getTenderString(string value) {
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
                default:
                    return "";
            }
        }

        /// <summary>
        /// Builds a header line, then one line per field made of label, space, value and CRLF, with
        /// no other separator. A null field leaves the value blank; for example, a null tip gives
        /// the text tip and a space before the CRLF.
        /// </summary>
        public string description() {
            string info = "TransResponses\r\n";
            info = info + "authcode " + this.authcode + "\r\n";
            info = info + "transtype " + this.transtype + "\r\n";
            info = info + "balancedue " + this.balancedue + "\r\n";
            info = info + "status " + this.status + "\r\n";
            info = info + "transDate " + this.transDate + "\r\n";
            info = info + "tranTime " + this.tranTime + "\r\n";
            info = info + "tender " + this.tender + "\r\n";
            info = info + "totalAmount " + this.totalAmount + "\r\n";
            info = info + "transAmount " + this.transAmount + "\r\n";
            info = info + "tip " + this.tip + "\r\n";
            info = info + "cashback " + this.cashback + "\r\n";
            info = info + "surcharge " + this.surcharge + "\r\n";
            info = info + "taxhst " + this.taxhst + "\r\n";
            info = info + "taxpst " + this.taxpst + "\r\n";
            info = info + "totalpaid " + this.totalpaid + "\r\n";
            info = info + "balancedue " + this.balancedue + "\r\n";
            // The bool prints as True or False.
            info = info + "balancePaided " + this.balancePaided.ToString() + "\r\n";
            info = info + "PAN " + this.PAN + "\r\n";
            info = info + "entrymode " + this.entrymode + "\r\n";
            info = info + "cardholderName " + this.cardBrand + "\r\n";
            info = info + "clerkID " + this.clerkID + "\r\n";
            info = info + "RefNum " + this.RefNum + "\r\n";
            info = info + "seqnumber " + this.seqnumber + "\r\n";
            info = info + "invoiceNum " + this.invoiceNum + "\r\n";
            info = info + "promoCode " + this.promoCode + "\r\n";
            info = info + "rescode " + this.rescode + "\r\n";
            info = info + "ISOCode " + this.ISOCode + "\r\n";
            info = info + "ResText " + this.ResText + "\r\n";
            info = info + "TerminalID " + this.TerminalID + "\r\n";
            info = info + "training " + this.training.ToString() + "\r\n";
            info = info + "noCardopt " + this.noCardopt + "\r\n";
            return info;
        }

        /// <summary>
        /// Writes JSON object text by hand, one member per line with CRLF endings. Every value is
        /// written as a JSON string, the enum and both bools included, so training comes out as
        /// "False" rather than false, and a null field becomes "". Values are placed between the
        /// quotes unchanged, with no escaping.
        /// </summary>
        public string getJson()
        {
            string info = "{\r\n";
            info = info + "\"authcode\":\"" + this.authcode + "\",\r\n";
            // The enum appears by member name; for example, value 3 gives "transtype":"REFUND".
            info = info + "\"transtype\":\"" + this.transtype + "\",\r\n";
            info = info + "\"balancedue\":\"" + this.balancedue + "\",\r\n";
            info = info + "\"status\":\"" + this.status + "\",\r\n";
            info = info + "\"transDate\":\"" + this.transDate + "\",\r\n";
            info = info + "\"tranTime\":\"" + this.tranTime + "\",\r\n";
            info = info + "\"tender\":\"" + this.tender + "\",\r\n";
            info = info + "\"totalAmount\":\"" + this.totalAmount + "\",\r\n";
            info = info + "\"transAmount\":\"" + this.transAmount + "\",\r\n";
            info = info + "\"tip\":\"" + this.tip + "\",\r\n";
            info = info + "\"cashback\":\"" + this.cashback + "\",\r\n";
            info = info + "\"surcharge\":\"" + this.surcharge + "\",\r\n";
            info = info + "\"taxhst\":\"" + this.taxhst + "\",\r\n";
            info = info + "\"taxpst\":\"" + this.taxpst + "\",\r\n";
            info = info + "\"totalpaid\":\"" + this.totalpaid + "\",\r\n";
            info = info + "\"balancePaided\":\"" + this.balancePaided.ToString() + "\",\r\n";
            info = info + "\"PAN\":\"" + this.PAN + "\",\r\n";
            info = info + "\"entrymode\":\"" + this.entrymode + "\",\r\n";
            info = info + "\"cardBrand\":\"" + this.cardBrand + "\",\r\n";
            info = info + "\"clerkID\":\"" + this.clerkID + "\",\r\n";
            info = info + "\"RefNum\":\"" + this.RefNum + "\",\r\n";
            info = info + "\"seqnumber\":\"" + this.seqnumber + "\",\r\n";
            info = info + "\"invoiceNum\":\"" + this.invoiceNum + "\",\r\n";
            info = info + "\"promoCode\":\"" + this.promoCode + "\",\r\n";
            info = info + "\"rescode\":\"" + this.rescode + "\",\r\n";
            info = info + "\"ISOCode\":\"" + this.ISOCode + "\",\r\n";
            info = info + "\"ResText\":\"" + this.ResText + "\",\r\n";
            info = info + "\"TerminalID\":\"" + this.TerminalID + "\",\r\n";
            info = info + "\"training\":\"" + this.training.ToString() + "\",\r\n";
            // The last member has no trailing comma, which keeps the object valid JSON.
            info = info + "\"noCardopt\":\"" + noCardopt + "\"\r\n";
            info = info + "}";
            return info;
        }
    }
}
