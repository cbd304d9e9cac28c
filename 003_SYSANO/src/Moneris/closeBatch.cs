/*
 * Holds batch-close totals as text, that is counts, amounts and match flags for purchases, refunds
 * and corrections, plus a raw byte record. clone copies the fields, and description renders them
 * as labelled lines while handing the raw record to Utility.dumpData. getJSON renders the text
 * fields as JSON object text and leaves the raw record out.
 */
using Zaltavex.ChipDna.ClientLib;

namespace SYSANO.Moneris
{
    class CloseBatch
    {
        //transaction type
        public enumTransType transtype;
        public string date;
        public string time;
        public string matchflg;
        public string batchNum;
        public string terminalID;
        public string purchCount;
        public string purchamt;
        public string purchasematchflg;
        public string refundcount;
        public string refundamt;
        public string refundmatchflg;
        public string correctioncount;
        public string correctionamt;
        public string correctflg;
        
        /// <summary>
        /// The only field that is neither text nor an enum; description requires it to be non-null.
        /// </summary>
        public byte[] transRecord;
        /// <summary>
        /// Copies each field. transRecord is copied as a reference, so the clone and the original
        /// share one byte array, and a change to its contents shows in both.
        /// </summary>
        public CloseBatch clone()
        {
            CloseBatch clonedata = new CloseBatch();
            clonedata.transtype = transtype;
            clonedata.date = date;
            clonedata.time = time;
            clonedata.matchflg = matchflg;
            clonedata.batchNum = batchNum;
            clonedata.terminalID = terminalID;
            clonedata.purchCount = purchCount;
            clonedata.purchamt = purchamt;
            clonedata.purchasematchflg = purchasematchflg;
            clonedata.refundcount = refundcount;
            clonedata.refundamt = refundamt;
            clonedata.refundmatchflg = refundmatchflg;
            clonedata.correctioncount = correctioncount;
            clonedata.correctionamt = correctionamt;
            clonedata.correctflg = correctflg;
            clonedata.transRecord = transRecord;
            return clonedata;
        }
        /// <summary>
        /// Returns the counts, amounts and flags as label, space and value lines; correctioncount
        /// and the raw record are not part of the returned text.
        /// </summary>
        public string description()
        {
            string info = "closebatch resonse \r\n";
            info = info + "transtype " + this.transtype + "\r\n";
            info = info + "date " + this.date + "\r\n";
            info = info + "time " + this.time + "\r\n";
            info = info + "matchflg " + this.matchflg + "\r\n";
            info = info + "batchNum " + this.batchNum + "\r\n";
            info = info + "terminalID " + this.terminalID + "\r\n";
            info = info + "purchCount " + this.purchCount + "\r\n";
            info = info + "purchamt " + this.purchamt + "\r\n";
            info = info + "purchasematchflg " + this.purchasematchflg + "\r\n";
            info = info + "refundcount " + this.refundcount + "\r\n";
            info = info + "refundmatchflg " + this.refundmatchflg + "\r\n";
            info = info + "refundmatchflg " + this.refundmatchflg + "\r\n";
            info = info + "refundamt " + this.refundamt + "\r\n";
            info = info + "correctionamt " + this.correctionamt + "\r\n";
            info = info + "correctflg " + this.correctflg + "\r\n";
            // transRecord.Length throws NullReferenceException when transRecord is null, so
            // transRecord must be set before description is called. The record goes to
            // Utility.dumpData, not into the returned text.
            Utility.dumpData(transRecord, transRecord.Length);
            return info;
        }
        /// <summary>
        /// Uses the same hand-built form as TransResponse.getJson: every value is a quoted string
        /// written without escaping, a null field becomes "", and transRecord is left out.
        /// </summary>
        public string getJSON()
        {
            string info = "{\r\n";
            info = info + "\"transtype\":\"" + this.transtype + "\",\r\n";
            info = info + "\"date\":\"" + this.date + "\",\r\n";
            info = info + "\"time\":\"" + this.time + "\",\r\n";
            info = info + "\"matchflg\":\"" + this.matchflg + "\",\r\n";
            info = info + "\"batchNum\":\"" + this.batchNum + "\",\r\n";
            info = info + "\"terminalID\":\"" + this.terminalID + "\",\r\n";
            info = info + "\"purchCount\":\"" + this.purchCount + "\",\r\n";
            info = info + "\"purchamt\":\"" + this.purchamt + "\",\r\n";
            info = info + "\"purchasematchflg\":\"" + this.purchasematchflg + "\",\r\n";
            info = info + "\"refundcount\":\"" + this.refundcount + "\",\r\n";
            info = info + "\"correctioncount\":\"" + this.correctioncount + "\",\r\n";
            info = info + "\"refundmatchflg\":\"" + this.refundmatchflg + "\",\r\n";
            info = info + "\"refundamt\":\"" + this.refundamt + "\",\r\n";
            info = info + "\"correctionamt\":\"" + this.correctionamt + "\",\r\n";
            // The last member has no comma, so the object stays valid JSON.
            info = info + "\"correctflg\":\"" + this.correctflg + "\"\r\n";
            info = info + "}";
            return info;
        }
    }
}
