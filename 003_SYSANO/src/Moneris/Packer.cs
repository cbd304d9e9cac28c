/*
 * Turns transaction requests into byte messages and turns reply messages back into ReceiptData,
 * TransResponse or CloseBatch objects. A request is a two-character ASCII transaction-type code,
 * followed by one field per non-empty value: a byte 28 separator, a three-digit ASCII tag and the
 * ASCII value. Each packX method lines up its tags and values and passes them to pack, which looks
 * up the codes with getTranstypecode and getTagCode. The three unpack methods run the same scan:
 * take a two-byte status, start at offset 3, then read separator, tag and value pairs. Each value
 * goes to a setter that returns an updated clone of the result object.
 */
using System;
using System.Text;

namespace SYSANO.Moneris
{
    /// <summary>
    /// The class has no fields, so each method works only from its arguments and calls do not
    /// affect one another.
    /// </summary>
    class Packer
    {

        public Packer()
        {
        }
        /// <summary>
        /// Gives the two-character code that starts every packed request. An unknown type returns
        /// "", and pack then writes no type bytes, so the first field starts at offset 0.
        /// </summary>
        public string getTranstypecode(enumTransType type)
        {
            switch (type)
            {
                case enumTransType.PURCHASE:
                    return "00";
                case enumTransType.PREAUTH:
                    return "01";
                case enumTransType.ADVICE:
                    return "02";
                case enumTransType.REFUND:
                    return "03";
                case enumTransType.PURCHASECORRECTION:
                    return "05";
                case enumTransType.REFUNDCORRECTION:
                    return "06";
                case enumTransType.BATCHCLOSE:
                    return "20";
                case enumTransType.BALANCE:
                    return "60";
                case enumTransType.RECALL:
                    return "91";
                // VOID and VOIDREDEEM both give "30", so the packed message is the same for either
                // type; only the tags that follow differ.
                case enumTransType.VOID:
                    return "30";
                case enumTransType.REDEEM:
                    return "40";
                case enumTransType.VOIDREDEEM:
                    return "30";
                // Any type not listed falls here. The empty code makes pack's header zero bytes
                // long.
                default:
                    return "";
            }
        }

        /// <summary>
        /// Gives the three-digit tag written before each request value. pack always moves its write
        /// position on by three bytes after copying a tag, so any tag it is given needs a
        /// three-character code here.
        /// </summary>
        public string getTagCode(enumTagType code)
        {
            switch (code)
            {
                case enumTagType.AMOUNT:
                    return "001";
                case enumTagType.TENDER:
                    return "002";
                case enumTagType.ClERKID:
                    return "003";
                case enumTagType.INVOICE:
                    return "004";
                case enumTagType.AUTHCODE:
                    return "005";
                case enumTagType.ERNEXREF:
                    return "006";
                case enumTagType.UPAY:
                    return "008";
                case enumTagType.CLOSEOPT:
                    return "007";
                case enumTagType.DCCFLG:
                    return "009";
                // Tags are three characters even when the number is large, so SEQNUM is "112" and
                // AMOUNT is "001".
                case enumTagType.SEQNUM:
                    return "112";

                // Tags used only in replies have no request code and fall to this empty result.
                default:
                    return "";
            }
        }

        /// <summary>
        /// fields[0] is the transaction type as an int, and fields[1..] are tags matched by
        /// position to valus[0..]. fields.Length must therefore be valus.Length + 1, and a null
        /// value would throw on its Length. The method builds into a buffer sized for the worst
        /// case and returns only the bytes it actually wrote.
        /// </summary>
        public byte[] pack(int[] fields, string[] valus)
        {
            // Two bytes are reserved for the type code. Each field then adds 1 separator + 3 tag +
            // its value length. For packBalance("12") that is 2 + 4 + 2 = 8.
            int capacity = 2;
            // Starts at 1 because fields[0] is the type and has no value. valus[k - 1] is the
            // value for fields[k].
            for (int k = 1; k < fields.Length; k++)
            {
                capacity += 4 + valus[k - 1].Length;
            }
            byte[] buf = new byte[capacity];
            int tlen = 0;
            for (int i = 0; i < fields.Length; i++)
            {
                // The type code is written first at offset 0. tlen then points just past it: 2 for
                // a known type, 0 for an unknown one.
                if (i == 0)
                {
                    string transtypecode = getTranstypecode((enumTransType)(fields[0]));
                    // The copy length uses the string's length. This matches the byte count
                    // because the ASCII encoding produces one byte per character for these codes.
                    Buffer.BlockCopy(Encoding.ASCII.GetBytes(transtypecode), 0, buf, 0, transtypecode.Length);
                    tlen = transtypecode.Length;


                }
                else {
                    // An empty value drops the whole field, including its separator and tag. This
                    // is why the final length can be shorter than capacity.
                    if (valus[i - 1].Length > 0)
                    {
                        // Byte 28 marks the start of each field. The unpack methods look for this
                        // same byte to find field boundaries.
                        buf[tlen++] = (byte)(28);
                        //获得tag
                        string tagcode = getTagCode((enumTagType)(fields[i]));
                        Buffer.BlockCopy(Encoding.ASCII.GetBytes(tagcode), 0, buf, tlen, tagcode.Length);
                        // Moves on by a fixed 3, not by the tag string's length, so that the value
                        // always lands right after a three-byte tag slot.
                        tlen += 3;
                        Buffer.BlockCopy(Encoding.ASCII.GetBytes(valus[i - 1]), 0, buf, tlen, valus[i - 1].Length);
                        tlen += valus[i - 1].Length;
                    }
                }
            }
            // Trims the buffer down to the bytes actually written. For packClose("5", "") the
            // capacity is 2 + 5 + 4 = 11, but only "20", 28, "003", "5" (7 bytes) are returned.
            byte[] retdata = new byte[tlen];
            Buffer.BlockCopy(buf, 0, retdata, 0, tlen);
            return retdata;
        }

        /// <summary>
        /// Sends amount, tender, clerk ID, invoice and UPAY with the PURCHASE code. Any of these
        /// passed as "" is left out of the message.
        /// </summary>
        public byte[] packPurchase(string amount, string tender, string clerkID, string invoice, string upay)
        {
            // Writes a trace line to the console each time a purchase is packed.
            Console.WriteLine("purchase");
            // The order of this array is the order of the fields on the wire, and it must stay
            // aligned with values below. Inserting a tag without its value shifts every later
            // value under the wrong tag.
            int[] fields = { (int)enumTransType.PURCHASE, (int)enumTagType.AMOUNT, (int)enumTagType.TENDER, (int)enumTagType.ClERKID, (int)enumTagType.INVOICE, (int)enumTagType.UPAY };
            string[] values = { amount, tender, clerkID, invoice, upay };
            return pack(fields, values);
        }
        public byte[] packPreauth(string amount, string tender, string clerkID, string invoice, string upay)
        {
            int[] fields = { (int)enumTransType.PREAUTH, (int)enumTagType.AMOUNT, (int)enumTagType.TENDER, (int)enumTagType.ClERKID, (int)enumTagType.INVOICE, (int)enumTagType.UPAY };
            string[] values = { amount, tender, clerkID, invoice, upay };
            return pack(fields, values);
        }
        /// <summary>
        /// Unlike purchase and preauth, this request also carries AUTHCODE, SEQNUM and DCCFLG, in
        /// that order after the invoice.
        /// </summary>
        public byte[] packadvice(string amount, string tender, string clerkID, string invoice, string authcode, string seqnum, string upay, string dccflg)
        {
            int[] fields = { (int)enumTransType.ADVICE, (int)enumTagType.AMOUNT, (int)enumTagType.TENDER, (int)enumTagType.ClERKID, (int)enumTagType.INVOICE, (int)enumTagType.AUTHCODE, (int)enumTagType.SEQNUM, (int)enumTagType.UPAY, (int)enumTagType.DCCFLG };
            string[] values = { amount, tender, clerkID, invoice, authcode, seqnum, upay, dccflg };
            return pack(fields, values);
        }
        /// <summary>
        /// Carries ERNEXREF in the position where packadvice carries SEQNUM. Otherwise it has the
        /// same layout as packadvice.
        /// </summary>
        public byte[] packrefund(string amount, string tender, string clerkID, string invoice, string authcode, string ernexref, string upay, string dccflg)
        {
            int[] fields = { (int)enumTransType.REFUND, (int)enumTagType.AMOUNT, (int)enumTagType.TENDER, (int)enumTagType.ClERKID, (int)enumTagType.INVOICE, (int)enumTagType.AUTHCODE, (int)enumTagType.ERNEXREF, (int)enumTagType.UPAY, (int)enumTagType.DCCFLG };
            string[] values = { amount, tender, clerkID, invoice, authcode, ernexref, upay, dccflg };
            return pack(fields, values);
        }
        /// <summary>
        /// The two correction requests differ only in their type code ("05" against "06"). Both add
        /// AUTHCODE after the invoice.
        /// </summary>
        public byte[] packpurchaseCorrection(string amount, string tender, string clerkID, string invoice, string authcode, string upay)
        {
            int[] fields = { (int)enumTransType.PURCHASECORRECTION, (int)enumTagType.AMOUNT, (int)enumTagType.TENDER, (int)enumTagType.ClERKID, (int)enumTagType.INVOICE, (int)enumTagType.AUTHCODE, (int)enumTagType.UPAY };
            string[] values = { amount, tender, clerkID, invoice, authcode, upay };
            return pack(fields, values);
        }
        public byte[] packrefundCorrection(string amount, string tender, string clerkID, string invoice, string authcode, string upay)
        {
            int[] fields = { (int)enumTransType.REFUNDCORRECTION, (int)enumTagType.AMOUNT, (int)enumTagType.TENDER, (int)enumTagType.ClERKID, (int)enumTagType.INVOICE, (int)enumTagType.AUTHCODE, (int)enumTagType.UPAY };
            string[] values = { amount, tender, clerkID, invoice, authcode, upay };
            return pack(fields, values);
        }
        /// <summary>
        /// Example: packBalance("12") gives "60", 28, "002", "12", which is 8 bytes. With an empty
        /// tender only "60" is sent.
        /// </summary>
        public byte[] packBalance(string tender)
        {
            int[] fields = { (int)enumTransType.BALANCE, (int)enumTagType.TENDER };
            string[] values = { tender };
            return pack(fields, values);
        }
        /// <summary>
        /// Produces "20" followed by the clerk ID and close-option fields. A "" for either drops
        /// that field.
        /// </summary>
        public byte[] packClose(string clerkid, string closeOption)
        {
            int[] fields = { (int)enumTransType.BATCHCLOSE, (int)enumTagType.ClERKID, (int)enumTagType.CLOSEOPT };
            string[] values = { clerkid, closeOption };
            return pack(fields, values);
        }

        /// <summary>
        /// Uses the REDEEM code "40", with amount, tender, clerk ID and invoice and no UPAY.
        /// </summary>
        public byte[] packGiftRedeem(string amount, string tender, string clerkid, string invoice)
        {
            int[] fields = { (int)enumTransType.REDEEM, (int)enumTagType.AMOUNT, (int)enumTagType.TENDER, (int)enumTagType.ClERKID, (int)enumTagType.INVOICE };
            string[] values = { amount, tender, clerkid, invoice };
            return pack(fields, values);
        }

        /// <summary>
        /// Uses VOIDREDEEM, which is packed as "30" (the same code as VOID), and identifies the
        /// target through the ERNEXREF field.
        /// </summary>
        public byte[] packGiftvoid(string tender, string clerkid, string ernexref)
        {
            int[] fields = { (int)enumTransType.VOIDREDEEM, (int)enumTagType.TENDER, (int)enumTagType.ClERKID, (int)enumTagType.ERNEXREF };
            string[] values = { tender, clerkid, ernexref };
            return pack(fields, values);
        }


        /// <summary>
        /// Reads a receipt reply into ReceiptData. The first two bytes must exist, or the status
        /// read throws. A reply of three bytes or fewer yields only the status. Example: "00", x,
        /// 28, "001", "500" gives status "00", then tag 1 with value "500", which is emitted when
        /// the data runs out.
        /// </summary>
        public ReceiptData receiptunpack(byte[] receiptData)
        {
            bool firstrun = false;
            // Offset 2 is never read. Fields are expected to begin at offset 3 with a separator.
            int i = 3;
            ReceiptData response = new ReceiptData();
            // The two status bytes are decoded as ASCII, for example 0x30 0x30 becomes "00".
            byte[] statusbyte = new byte[2] { receiptData[0], receiptData[1] };
            response.status = Encoding.ASCII.GetString(statusbyte);
            byte[] tagByte = new byte[3];
            // This scratch buffer is as long as the whole reply, so even a value that runs to the
            // last byte fits. gIndex counts how much of it holds the current value.
            byte[] valuebyte = new byte[receiptData.Length];
            int gIndex = 0;
            for (i = 3; i < receiptData.Length; )
            {

                // Parsing stops at the first position that is not a separator. Any fields after
                // stray bytes are ignored, and no error is raised.
                if (receiptData[i] != 28)
                {
                    break;
                }
                i++;
                //get the tag
                if (i + 3 > receiptData.Length)
                {
                    // Fewer than three bytes remain for a tag, so the trailing separator and
                    // partial tag are dropped.
                    break;
                }
                Buffer.BlockCopy(receiptData, i, tagByte, 0, 3);
                // Goes through getTagType, so a tag that is not numeric, such as "0A1", throws
                // FormatException and ends the whole unpack.
                enumTagType type = getTagType(Encoding.ASCII.GetString(tagByte));
                Console.WriteLine("tag " + Encoding.ASCII.GetString(tagByte) + "value " + type);
                i += 3;
                firstrun = true;
                // Collects value bytes until the next separator or the end of the data. In both
                // cases i is left on the separator, so the outer loop's check picks up the next
                // field.
                while (true)
                {
                    if (!firstrun || i >= receiptData.Length)
                    {
                        break;
                    }

                    // A separator ends the value even when nothing was collected. In that case a
                    // zero-length array reaches the setter.
                    if (receiptData[i] == 28)
                    {
                        byte[] buf = new byte[gIndex];
                        Buffer.BlockCopy(valuebyte, 0, buf, 0, buf.Length);
                        Utility.dumpData(buf, buf.Length);
                        gIndex = 0;
                        firstrun = false;
                        // Each setter returns a new clone, and response is replaced by it. Each
                        // field therefore builds on the previous result, and the last occurrence
                        // of a tag wins.
                        response = setRecpValue(response, type, buf);
                        break;
                    }
                    else {
                        // Copies one value byte into the scratch buffer and steps forward. i is
                        // not advanced past the separator in the other branch.
                        valuebyte[gIndex] = receiptData[i];
                        gIndex++;
                        i++;
                    }
                }
                // Reached with data only when the inner loop ended because the input ran out. This
                // emits the last value. After a separator gIndex is already 0, so nothing is
                // emitted twice.
                if (gIndex > 0)
                {
                    byte[] buf = new byte[gIndex];
                    Buffer.BlockCopy(valuebyte, 0, buf, 0, buf.Length);
                    Utility.dumpData(buf, buf.Length);
                    gIndex = 0;
                    firstrun = false;
                    response = setRecpValue(response, type, buf);
                }
            }
            return response;

        }

        /// <summary>
        /// Same scan as receiptunpack, but it fills a TransResponse through setValue and logs each
        /// value with a "field value" label.
        /// </summary>
        public TransResponse unpack(byte[] responsdata)
        {
            bool firstrun = false;
            int i = 3;
            TransResponse response = new TransResponse();
            // Status comes from bytes 0 and 1, so a reply shorter than two bytes throws before any
            // field is read.
            byte[] statusbyte = new byte[2] { responsdata[0], responsdata[1] };
            response.status = Encoding.ASCII.GetString(statusbyte);
            byte[] tagByte = new byte[3];
            byte[] valuebyte = new byte[responsdata.Length];
            int gIndex = 0;
            for (i = 3; i < responsdata.Length; )
            {

                if (responsdata[i] != 28)
                {
                    break;
                }
                i++;
                //get the tag
                if (i + 3 > responsdata.Length)
                {
                    break;
                }
                Buffer.BlockCopy(responsdata, i, tagByte, 0, 3);
                enumTagType type = getTagType(Encoding.ASCII.GetString(tagByte));
                Console.WriteLine("tag " + Encoding.ASCII.GetString(tagByte) +"value "+ type);
                i += 3;
                firstrun = true;
                while (true)
                {
                    if (!firstrun || i >= responsdata.Length)
                    {
                        break;
                    }

                    if (responsdata[i] == 28)
                    {
                        byte[] buf = new byte[gIndex];
                        Buffer.BlockCopy(valuebyte, 0, buf, 0, buf.Length);
                        Utility.dumpData("field value",buf, buf.Length);
                        gIndex = 0;
                        firstrun = false;
                        response = setValue(response, type, buf);
                        break;
                    }
                    else {
                        valuebyte[gIndex] = responsdata[i];
                        gIndex++;
                        i++;
                    }
                }
                if (gIndex > 0)
                {
                    byte[] buf = new byte[gIndex];
                    Buffer.BlockCopy(valuebyte, 0, buf, 0, buf.Length);
                    Utility.dumpData("field value",buf, buf.Length);
                    gIndex = 0;
                    firstrun = false;
                    response = setValue(response, type, buf);
                }
            }
            return response;
        }
        /// <summary>
        /// Same scan as the other unpack methods. It builds a CloseBatch through setCloseValue, and
        /// its fields are filled only from the tagged values.
        /// </summary>
        public CloseBatch closeunpack(byte[] responsdata)
        {
            bool firstrun = false;
            int i = 3;
            CloseBatch response = new CloseBatch();
            byte[] statusbyte = new byte[2] { responsdata[0], responsdata[1] };
            byte[] tagByte = new byte[3];
            byte[] valuebyte = new byte[responsdata.Length];
            int gIndex = 0;
            for (i = 3; i < responsdata.Length; )
            {

                // A non-separator at offset 3, or later, ends the scan and returns whatever fields
                // were collected so far.
                if (responsdata[i] != 28)
                {
                    break;
                }
                i++;
                //get the tag
                if (i + 3 > responsdata.Length)
                {
                    break;
                }
                Buffer.BlockCopy(responsdata, i, tagByte, 0, 3);
                enumTagType type = getTagType(Encoding.ASCII.GetString(tagByte));
                Console.WriteLine("tag " + Encoding.ASCII.GetString(tagByte) + "value " + type);
                i += 3;
                firstrun = true;
                while (true)
                {
                    if (!firstrun || i >= responsdata.Length)
                    {
                        break;
                    }

                    if (responsdata[i] == 28)
                    {
                        byte[] buf = new byte[gIndex];
                        Buffer.BlockCopy(valuebyte, 0, buf, 0, buf.Length);
                        Utility.dumpData(buf, buf.Length);
                        gIndex = 0;
                        firstrun = false;
                        response = setCloseValue(response, type, buf);
                        break;
                    }
                    else {
                        valuebyte[gIndex] = responsdata[i];
                        gIndex++;
                        i++;
                    }
                }
                if (gIndex > 0)
                {
                    byte[] buf = new byte[gIndex];
                    Buffer.BlockCopy(valuebyte, 0, buf, 0, buf.Length);
                    Utility.dumpData(buf, buf.Length);
                    gIndex = 0;
                    firstrun = false;
                    response = setCloseValue(response, type, buf);
                }
            }
            return response;
        }

        /// <summary>
        /// Copies one tagged receipt value onto a clone of t and returns the clone; t itself is not
        /// assigned to here. Most tags are stored as their ASCII string via Utility.bytostring.
        /// Tags with no case fall through, and the clone is returned with nothing changed.
        /// </summary>
        public ReceiptData setRecpValue(ReceiptData t, enumTagType tag, byte[] value)
        {
            ReceiptData response = t.clone();
            switch (tag)
            {
                case enumTagType.TRANSTENDER:
                    // The tender text goes through getTenderString on the incoming receipt, not
                    // straight into the field.
                    response.tender = t.getTenderString(Utility.bytostring(value));
                    break;
                case enumTagType.TOTALAMT:
                    response.TotalAmt = Utility.bytostring(value);
                    break;
                case enumTagType.TRANSAMOUNT:
                    response.transAmt = Utility.bytostring(value);
                    break;
                case enumTagType.TIPAMOUNT:
                    response.tipAmt = Utility.bytostring(value);
                    break;
                case enumTagType.TAXHST:
                    response.taxAmthst = Utility.bytostring(value);
                    break;
                case enumTagType.TAXPST:
                    response.taxAmtgst = Utility.bytostring(value);
                    break;
                case enumTagType.PAN:
                    response.PAN = Utility.bytostring(value);
                    break;
                case enumTagType.ENTRYMODE:
                    response.entrymode = Utility.bytostring(value);
                    break;
                case enumTagType.CARDBRAND:
                    response.CardholderName = Utility.bytostring(value);
                    break;
                case enumTagType.ClERKID:
                    response.ClerkID = Utility.bytostring(value);
                    break;
                case enumTagType.TRANSREF:
                    response.refNum = Utility.bytostring(value);
                    break;
                case enumTagType.SEQNUM:
                    response.transSEQ = Utility.bytostring(value);
                    break;
                case enumTagType.TRANSINV:
                    response.invoiceNum = Utility.bytostring(value);
                    break;
                case enumTagType.PROMOCODE:
                    response.promocode = Utility.bytostring(value);
                    break;
                case enumTagType.TRANSAUTHCODE:
                    response.autocode = Utility.bytostring(value);
                    break;
                case enumTagType.RESCODE:
                    response.hstRescode = Utility.bytostring(value);
                    break;
                case enumTagType.RESISO:
                    response.hstIsocode = Utility.bytostring(value);
                    break;
                case enumTagType.TERMINALID:
                    response.terminalID = Utility.bytostring(value);
                    break;
                case enumTagType.TRAINING:
                    // Only the first byte counts: ASCII '0' (0x30) means not training, and any
                    // other byte means training. A zero-length value would throw when its first
                    // byte is read.
                    if (value[0] == 0x30)
                        response.training = false;
                    else
                        response.training = true;
                    break;
                case enumTagType.MANUALOPT:
                    response.manualopt = Utility.bytostring(value);
                    break;
                case enumTagType.TRANSDATE:
                    response.transDate = Utility.bytostring(value);
                    break;
                case enumTagType.TRANSTIME:
                    response.transTime = Utility.bytostring(value);
                    break;
                case enumTagType.TRANSTYPE:
                    // The value is parsed as a decimal integer and cast without a range check.
                    // "00" becomes 0, and non-digit text throws FormatException.
                    response.transtype = (enumTransType)int.Parse(Utility.bytostring(value));
                    break;
                case enumTagType.APPLABEL:
                    response.emvApplabel = Utility.bytostring(value);
                    break;
                case enumTagType.LANGUAGE:
                    // "0" sets English and "1" sets French. Any other text leaves Language as it
                    // was on the clone.
                    if (Utility.bytostring(value) == "0")
                        response.Language = "English";
                    else if (Utility.bytostring(value) == "1")
                        response.Language = "French";
                    break;
                case enumTagType.RECEIPTNUM:
                    response.receiptNum = Utility.bytostring(value);
                    break;
                case enumTagType.APPNAME:
                    response.emvappname = Utility.bytostring(value);
                    break;
                case enumTagType.AID:
                    response.emvaid = Utility.bytostring(value);
                    break;
                case enumTagType.ARQC:
                    response.emvarqc = Utility.bytostring(value);
                    break;
                case enumTagType.TVR1:
                    response.emvTVRAC1 = Utility.bytostring(value);
                    break;
                case enumTagType.TVR2:
                    response.emvTVRAC2 = Utility.bytostring(value);
                    break;
                case enumTagType.TSI1:
                    response.emvTSIAC1 = Utility.bytostring(value);
                    break;
                case enumTagType.TSI2:
                    response.emvTSIAC2 = Utility.bytostring(value);
                    break;
                case enumTagType.FINALCYPT:
                    response.emvFinalAC = Utility.bytostring(value);
                    break;
                case enumTagType.CVM:
                    response.CVMinc = Utility.bytostring(value);
                    break;
                case enumTagType.SIGNATUREFLG:
                    response.signlineinc = Utility.bytostring(value);
                    break;
                case enumTagType.STATMENT1:
                    response.statement1 = Utility.bytostring(value);
                    break;
                case enumTagType.STATMENT2:
                    response.statement2 = Utility.bytostring(value);
                    break;
                case enumTagType.STATMENT3:
                    response.statement3 = Utility.bytostring(value);
                    break;
                case enumTagType.ENGTRAILER1:
                    response.engTrailer1 = Utility.bytostring(value);
                    break;
                case enumTagType.ENGTRAILER2:
                    response.engTrailer2 = Utility.bytostring(value);
                    break;
                case enumTagType.ENGTRAILER3:
                    response.engTrailer3 = Utility.bytostring(value);
                    break;
                case enumTagType.ENGTRAILER4:
                    response.engTrailer4 = Utility.bytostring(value);
                    break;
                case enumTagType.FRETRAILER1:
                    response.freTrailer1 = Utility.bytostring(value);
                    break;
                case enumTagType.FRETRAILER2:
                    response.freTrailer2 = Utility.bytostring(value);
                    break;
                case enumTagType.FRETRAILER3:
                    response.freTrailer3 = Utility.bytostring(value);
                    break;
                case enumTagType.FRETRAILER4:
                    response.freTrailer4 = Utility.bytostring(value);
                    break;
                case enumTagType.TAXREG1NUM:
                    response.taxreg1 = Utility.bytostring(value);
                    break;
                case enumTagType.TAXLABEL:
                    response.taxlabel = Utility.bytostring(value);
                    break;
                case enumTagType.TAXREG2NUM:
                    response.taxreg2 = Utility.bytostring(value);
                    break;
                case enumTagType.DEVTYPEINC:
                    response.DeviceTypeinc = Utility.bytostring(value);
                    break;
                case enumTagType.DCCLOOKUPRATE:
                    response.DCClookupRate = Utility.bytostring(value);
                    break;
                case enumTagType.DCCRATEMARKUP:
                    response.DCCRateMarkup = Utility.bytostring(value);
                    break;
                case enumTagType.DCCMARKUPSIGN:
                    response.DCCMarkupSign = Utility.bytostring(value);
                    break;
                case enumTagType.CURRENCY:
                    response.DCCCurrency = Utility.bytostring(value);
                    break;
                case enumTagType.DCCAMNT:
                    response.DCCAmt = Utility.bytostring(value);
                    break;
                case enumTagType.DCCOPTIN:
                    response.DCCOptinflg = Utility.bytostring(value);
                    break;
                case enumTagType.AGREE1:
                    response.Agreement1 = Utility.bytostring(value);
                    break;
                case enumTagType.AGREE2:
                    response.Agreement2 = Utility.bytostring(value);
                    break;
                case enumTagType.AGREE3:
                    response.Agreement3 = Utility.bytostring(value);
                    break;
                case enumTagType.AGREE4:
                    response.Agreement4 = Utility.bytostring(value);
                    break;
                case enumTagType.DCCAGREE1:
                    response.DCCAgreement1 = Utility.bytostring(value);
                    break;
                case enumTagType.DCCAGREE2:
                    response.DCCAgreement2 = Utility.bytostring(value);
                    break;
                case enumTagType.DCCAGREE3:
                    response.DCCAgreement3 = Utility.bytostring(value);
                    break;
                case enumTagType.DCCAGREE4:
                    response.DCCAgreement4 = Utility.bytostring(value);
                    break;
                case enumTagType.DCCAGREE5:
                    response.DCCAgreement5 = Utility.bytostring(value);
                    break;
                case enumTagType.DCCAGREE6:
                    response.DCCAgreement6 = Utility.bytostring(value);
                    break;
                case enumTagType.PWDFLG:
                    response.entryPWD = Utility.bytostring(value);
                    break;
                case enumTagType.SURCHARGE:
                    response.surcharge = Utility.bytostring(value);
                    break;
                case enumTagType.CASHBACKAMOUNT:
                    // Cashback, surcharge and the loyalty and gift amounts that follow are kept as
                    // raw strings; no number is parsed.
                    response.cashback = Utility.bytostring(value);
                    break;
                case enumTagType.ORIGINALREF:
                    response.origionalref = Utility.bytostring(value);
                    break;
                case enumTagType.BENEFITAMT:
                    response.benefitAmt = Utility.bytostring(value);
                    break;
                case enumTagType.POINTEARNED:
                    response.pointEarned = Utility.bytostring(value);
                    break;
                case enumTagType.NEWTOTAL:
                    response.newTotal = Utility.bytostring(value);
                    break;
                case enumTagType.BALANCEDUE:
                    response.balancedue = Utility.bytostring(value);
                    break;
                case enumTagType.CARDBALANCE:
                    response.cardBalance = Utility.bytostring(value);
                    break;
                case enumTagType.BONUSCODE:
                    response.BounsCode = Utility.bytostring(value);
                    break;
                case enumTagType.BONUSDES:
                    response.bounsDesc = Utility.bytostring(value);
                    break;
                case enumTagType.TRANSERNEXREF:
                    response.ernexrefnum = Utility.bytostring(value);
                    break;
                case enumTagType.RESTEXT:
                    response.hstresText = Utility.bytostring(value);
                    break;
                case enumTagType.VOUCHERHEADER:
                    response.voucherHeader = Utility.bytostring(value);
                    break;
                case enumTagType.VOUCHERNUM:
                    response.VoucherNum = Utility.bytostring(value);
                    break;
                case enumTagType.VOUCHERTXT:
                    response.voucherText = Utility.bytostring(value);
                    break;
                case enumTagType.VOUCHERTYPE:
                    response.voucherType = Utility.bytostring(value);
                    break;
                case enumTagType.REDEEMED:
                    response.redeemed = Utility.bytostring(value);
                    break;
                case enumTagType.LIFETIME:
                    response.lifetimepoint = Utility.bytostring(value);
                    break;
                case enumTagType.EQUIVALENTAMT:
                    response.voucherHeader = Utility.bytostring(value);
                    break;
                case enumTagType.PAIDBYGIFT:
                    response.paidbygift = Utility.bytostring(value);
                    break;
                case enumTagType.PAIDBYLOYALTY:
                    response.paidbyloyalty = Utility.bytostring(value);
                    break;
                case enumTagType.BALANCEPAIDEDWITH:
                    response.balancepaidewith = Utility.bytostring(value);
                    break;
                case enumTagType.ERNEXTERMINALID:
                    response.ernexterminalid = Utility.bytostring(value);
                    break;
            }
            return response;
        }

        /// <summary>
        /// Same clone-and-assign pattern as setRecpValue, for the fields of a transaction reply.
        /// Tags not listed here, such as the receipt-only trailers, are ignored.
        /// </summary>
        public TransResponse setValue(TransResponse t, enumTagType tag, byte[] value)
        {
            TransResponse response = t.clone();
            switch (tag)
            {
                case enumTagType.TRANSTENDER:
                    // Unlike the receipt path, the tender is stored here as the raw string,
                    // without going through getTenderString.
                    response.tender = Utility.bytostring(value);
                    break;
                case enumTagType.TOTALAMT:
                    response.totalAmount = Utility.bytostring(value);
                    break;
                case enumTagType.TRANSAMOUNT:
                    response.transAmount = Utility.bytostring(value);
                    break;
                case enumTagType.TIPAMOUNT:
                    response.tip = Utility.bytostring(value);
                    break;
                case enumTagType.CASHBACKAMOUNT:
                    response.cashback = Utility.bytostring(value);
                    break;
                case enumTagType.SURCHARGE:
                    response.surcharge = Utility.bytostring(value);
                    break;
                case enumTagType.TAXHST:
                    response.taxhst = Utility.bytostring(value);
                    break;
                case enumTagType.TAXPST:
                    response.taxpst = Utility.bytostring(value);
                    break;
                case enumTagType.TOTALPAID:
                    response.totalpaid = Utility.bytostring(value);
                    break;
                case enumTagType.BALANCEDUE:
                    response.balancedue = Utility.bytostring(value);
                    break;
                case enumTagType.BALANCEPAIDEDWITH:
                    // In a transaction reply this tag is turned into a boolean by its first byte,
                    // where '0' means false. The receipt path stores the same tag as text.
                    if (value[0] == 0x30)
                        response.balancePaided = false;
                    else
                        response.balancePaided = true;
                    break;
                case enumTagType.PAN:
                    response.PAN = Utility.bytostring(value);
                    break;
                case enumTagType.ENTRYMODE:
                    response.entrymode = Utility.bytostring(value);
                    break;
                case enumTagType.CARDBRAND:
                    response.cardBrand = Utility.bytostring(value);
                    break;
                case enumTagType.ClERKID:
                    response.clerkID = Utility.bytostring(value);
                    break;
                case enumTagType.TRANSREF:
                    response.RefNum = Utility.bytostring(value);
                    break;
                case enumTagType.SEQNUM:
                    response.seqnumber = Utility.bytostring(value);
                    break;
                case enumTagType.TRANSINV:
                    response.invoiceNum = Utility.bytostring(value);
                    break;
                case enumTagType.PROMOCODE:
                    response.promoCode = Utility.bytostring(value);
                    break;
                case enumTagType.TRANSAUTHCODE:
                    response.authcode = Utility.bytostring(value);
                    break;
                case enumTagType.RESCODE:
                    response.rescode = Utility.bytostring(value);
                    break;
                case enumTagType.RESISO:
                    response.ISOCode = Utility.bytostring(value);
                    break;
                case enumTagType.RESTEXT:
                    response.ResText = Utility.bytostring(value);
                    break;
                case enumTagType.TERMINALID:
                    response.TerminalID = Utility.bytostring(value);
                    break;
                case enumTagType.TRAINING:
                    if (value[0] == 0x30)
                        response.training = false;
                    else
                        response.training = true;
                    break;
                case enumTagType.MANUALOPT:
                    response.noCardopt = Utility.bytostring(value);
                    break;
                case enumTagType.TRANSDATE:
                    response.transDate = Utility.bytostring(value);
                    break;
                case enumTagType.TRANSTIME:
                    response.tranTime = Utility.bytostring(value);
                    break;
                case enumTagType.TRANSTYPE:
                    // Parsed and cast just like the receipt path, so a non-numeric value throws
                    // here as well.
                    response.transtype = (enumTransType)int.Parse(Utility.bytostring(value));
                    break;
            }
            return response;
        }

        /// <summary>
        /// Fills the batch-close summary from one tagged value, following the same clone-and-assign
        /// pattern as the other setters. Counts and amounts are kept as strings.
        /// </summary>
        public CloseBatch setCloseValue(CloseBatch t, enumTagType tag, byte[] value)
        {
            CloseBatch response = t.clone();
            switch (tag)
            {
                case enumTagType.TRANSTYPE:
                    response.transtype = (enumTransType)int.Parse(Utility.bytostring(value));
                    break;
                case enumTagType.TRANSTIME:
                    response.time = Utility.bytostring(value);
                    break;
                case enumTagType.TRANSDATE:
                    response.date = Utility.bytostring(value);
                    break;
                case enumTagType.MATCHFLG:
                    response.matchflg = Utility.bytostring(value);
                    break;
                case enumTagType.BATCHNUM:
                    response.batchNum =Utility.bytostring(value);
                    break;
                case enumTagType.TERMINALID:
                    response.terminalID = Utility.bytostring(value);
                    break;
                case enumTagType.PURCHCOUNT:
                    response.purchCount = Utility.bytostring(value);
                    break;
                case enumTagType.PURCHASEAMT:
                    response.purchamt = Utility.bytostring(value);
                    break;
                case enumTagType.PURCHASEMATCHFLG:
                    response.purchasematchflg = Utility.bytostring(value);
                    break;
                case enumTagType.REFUNDCOUNT:
                    response.refundcount = Utility.bytostring(value);
                    break;
                case enumTagType.REFUNDMATCHFLG:
                    response.refundmatchflg = Utility.bytostring(value);
                    break;
                case enumTagType.REFUNDAMT:
                    response.refundamt = Utility.bytostring(value);
                    break;
                case enumTagType.CORRECTIONCOUNT:
                    response.correctioncount = Utility.bytostring(value);
                    break;
                case enumTagType.CORRECTIONAMT:
                    response.correctionamt = Utility.bytostring(value);
                    break;
                case enumTagType.CORRECTIONMATCHFLG:
                    response.correctflg = Utility.bytostring(value);
                    break;
                case enumTagType.TRANSREC:
                    // The transaction record is the one field kept as bytes, not text. It is
                    // copied into a new array of the same length.
                    response.transRecord = new byte[value.Length];
                    Buffer.BlockCopy(value, 0, response.transRecord, 0, value.Length);
                    break;
            }
            return response;
        }
        /// <summary>
        /// Turns a three-character tag such as "112" into the enum member whose numeric value is
        /// 112. The setters' cases only match when the enum values equal the decimal tag numbers.
        /// Any other number is still cast and simply matches no case.
        /// </summary>
        public enumTagType getTagType(string typestr)
        {
            return (enumTagType)(int.Parse(typestr));
        }

    }
}
