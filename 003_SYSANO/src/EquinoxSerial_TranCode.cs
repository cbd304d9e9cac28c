/*
 * Maps transaction names to two-byte codes and back. Each code is a public static two-byte array,
 * and tagfields pairs each one with a name by calling AddTag, which copies the bytes into a new
 * Tag_Field. GetTLVValueFromName and GetFieldNameFromTag scan that table from the start and stop
 * at the first match. Because of that, the order of the table decides which name comes back when
 * two codes share the same bytes.
 */
using System;
using System.Linq;

namespace SYSANO
{
    public class EquinoxSerial_TranCode
    {

        /// <summary>
        /// These arrays are public and writable, but the lookups read only the copies in tagfields.
        /// Those copies are made when the class initializes, so a later change to one of these
        /// arrays never reaches GetTLVValueFromName or GetFieldNameFromTag.
        /// </summary>
        public static byte[] TRANCODE_AUTHONLY = new byte[] { 0x31, 0x30 };
        public static byte[] TRANCODE_CHECKVERIFY = new byte[] { 0x31, 0x32 };
        public static byte[] TRANCODE_CHECKECA = new byte[] { 0x31, 0x33 };
        public static byte[] TRANCODE_REVERSAL = new byte[] { 0x31, 0x34 };
        public static byte[] TRANCODE_PARTIALREVERSAL = new byte[] { 0x31, 0x35 };
        public static byte[] TRANCODE_PREAUTH = new byte[] { 0x31, 0x36 };
        public static byte[] TRANCODE_PREAUTHCOMPLETE = new byte[] { 0x31, 0x37 };
        public static byte[] TRANCODE_OPENTAB = new byte[] { 0x31, 0x38 };
        public static byte[] TRANCODE_CLOSETAB = new byte[] { 0x31, 0x39 };
        public static byte[] TRANCODE_SALE = new byte[] { 0x32, 0x30 };
        public static byte[] TRANCODE_OFFLINESALE = new byte[] { 0x32, 0x35 };
        public static byte[] TRANCODE_VOID = new byte[] { 0x32, 0x36 };
        public static byte[] TRANCODE_REFUND = new byte[] { 0x32, 0x37 };
        public static byte[] TRANCODE_ADJUST = new byte[] { 0x32, 0x38 };
        public static byte[] TRANCODE_BALANCEINQUIRY = new byte[] { 0x33, 0x34 };
        /// <summary>
        /// TRANCODE_SALECASH holds the same bytes as TRANCODE_VOID. A name lookup for "saleCash"
        /// still returns these bytes, but a code lookup on them returns "void", because the void
        /// row comes first in tagfields.
        /// </summary>
        public static byte[] TRANCODE_SALECASH = new byte[] { 0x32, 0x36 };
        /// <summary>
        /// TRANCODE_FORCE holds the same bytes as TRANCODE_ADJUST. A code lookup on these bytes
        /// therefore returns "adjust", whose row comes earlier in tagfields.
        /// </summary>
        public static byte[] TRANCODE_FORCE = new byte[] { 0x32, 0x38 };
        public static byte[] TRANCODE_GIFTACTIVATE = new byte[] { 0x34, 0x30 };
        public static byte[] TRANCODE_GIFTRELOAD = new byte[] { 0x34, 0x31 };
        public static byte[] TRANCODE_GIFTTRANSFER = new byte[] { 0x34, 0x32 };
        public static byte[] TRANCODE_GIFTCLOSECARD = new byte[] { 0x34, 0x33 };
        public static byte[] TRANCODE_GIFTDEACTIVE = new byte[] { 0x34, 0x34 };
        public static byte[] TRANCODE_GIFTTIP = new byte[] { 0x34, 0x35 };
        public static byte[] TRANCODE_GIFTHOSTTOTALS = new byte[] { 0x34, 0x36 };
        public static byte[] TRANCODE_LOYALTYREDEEM = new byte[] { 0x34, 0x37 };
        public static byte[] TRANCODE_LOYALTYACTIVATE = new byte[] { 0x34, 0x38 };
        public static byte[] TRANCODE_LOYALTYRELOAD = new byte[] { 0x34, 0x39 };
        public static byte[] TRANCODE_LOYALTYTRANSFER = new byte[] { 0x34, 0x41 };
        public static byte[] TRANCODE_LOYALTYCLOSECARD = new byte[] { 0x34, 0x42 };
        public static byte[] TRANCODE_LOYALTYHOSTTOTALS = new byte[] { 0x34, 0x43 };
        public static byte[] TRANCODE_CLOSEBATCH = new byte[] { 0x35, 0x30 };
        public static byte[] TRANCODE_CHECKIN = new byte[] { 0x36, 0x30 };
        public static byte[] TRANCODE_CHECKOUT = new byte[] { 0x36, 0x31 };
        public static byte[] TRANCODE_CHECKINOFFLINE = new byte[] { 0x36, 0x32 };
        public static byte[] TRANCODE_CHECKOUTOFFLINE = new byte[] { 0x36, 0x33 };
        public static byte[] TRANCODE_REAUTH = new byte[] { 0x36, 0x35 };
        public static byte[] TRANCODE_UPDATECHECKIN = new byte[] { 0x36, 0x36 };
        public static byte[] TRANCODE_DEBIT = new byte[] { 0x46, 0x38 };
        public static byte[] TRANCODE_TOKENSALE = new byte[] { 0x52, 0x35 };
        public static byte[] TRANCODE_TOKENREFUND = new byte[] { 0x52, 0x36 };
        public static byte[] TRANCODE_TOKENSALEOFFLINE = new byte[] { 0x52, 0x38 };
        public static byte[] TRANCODE_TOKENDEBIT = new byte[] { 0x52, 0x39 };
        public static byte[] TRANCODE_BATCHREVIEW = new byte[] { 0x37, 0x30 };
        public static byte[] TRANCODE_REPRINT = new byte[] { 0x37, 0x31 };
        public static byte[] TRANCODE_CASHIERSIGNON = new byte[] { 0x37, 0x32 };
        public static byte[] TRANCODE_ENABLETRAININGMODE = new byte[] { 0x38, 0x33 };
        public static byte[] TRANCODE_DISABLETRAININGMODE = new byte[] { 0x38, 0x34 };
        public static byte[] TRANCODE_PRINTISSUERTOTALS = new byte[] { 0x39, 0x30 };
        public static byte[] TRANCODE_PRINTAUDIT = new byte[] { 0x39, 0x31 };
        public static byte[] TRANCODE_INQUIREDATA = new byte[] { 0x47, 0x37 };
        public static byte[] TRANCODE_COMMTEST = new byte[] { 0x44, 0x30 };
        public static byte[] TRANCODE_ECRCOMMAND = new byte[] { 0x54, 0x43 };
        public static byte[] TRANCODE_CANCEL = new byte[] { 0x44, 0x31 };
        public static byte[] TRANCODE_SENDTRANSACTIONDATA = new byte[] { 0x52, 0x30 };
        public static byte[] TRANCODE_TERMINALHEARTBEAT = new byte[] { 0x54, 0x48 };
        


        /// <summary>
        /// One row of the lookup table. Its tag is always a two-byte array of its own, filled by
        /// AddTag, and both lookups rely on that length.
        /// </summary>
        public class Tag_Field
        {
            public byte[] tag = new byte[2];
            public string FieldName;
        }
        /// <summary>
        /// Static field initializers run in the order they appear, so every TRANCODE_ array above
        /// already exists when this table calls AddTag. If the table were moved above them, AddTag
        /// would receive null, Array.Copy would throw and the type would fail to initialize. Names
        /// are matched exactly, so "loyaltyColseBatch" is the only name that finds
        /// TRANCODE_CLOSEBATCH.
        /// </summary>
        public static Tag_Field[] tagfields =
            {
                AddTag("authOnly", TRANCODE_AUTHONLY),
                AddTag("checkVerify", TRANCODE_CHECKVERIFY),
                AddTag("checkEca",TRANCODE_CHECKECA),
                AddTag("reversal",TRANCODE_REVERSAL),
                AddTag("partialReversal",TRANCODE_PARTIALREVERSAL),
                AddTag("preauth",TRANCODE_PREAUTH),
                AddTag("preauthComplete",TRANCODE_PREAUTHCOMPLETE),
                AddTag("openTab",TRANCODE_OPENTAB),
                AddTag("closeTab",TRANCODE_CLOSETAB),
                AddTag("sale",TRANCODE_SALE),
                AddTag("offlinesale",TRANCODE_OFFLINESALE),
                AddTag("void",TRANCODE_VOID),
                AddTag("refund",TRANCODE_REFUND),
                AddTag("adjust",TRANCODE_ADJUST),
                AddTag("balanceInquiry",TRANCODE_BALANCEINQUIRY),
                AddTag("saleCash",TRANCODE_SALECASH),
                AddTag("force",TRANCODE_FORCE),
                AddTag("giftActivate",TRANCODE_GIFTACTIVATE),
                AddTag("giftReload",TRANCODE_GIFTRELOAD),
                AddTag("giftTransfer",TRANCODE_GIFTTRANSFER),
                AddTag("giftCloseCard",TRANCODE_GIFTCLOSECARD),
                AddTag("giftDeactivate",TRANCODE_GIFTDEACTIVE),
                AddTag("giftTip",TRANCODE_GIFTTIP),
                AddTag("giftHostTotals",TRANCODE_GIFTHOSTTOTALS),
                AddTag("loyaltyRedeem", TRANCODE_LOYALTYREDEEM),
                AddTag("loyaltyActivate", TRANCODE_LOYALTYACTIVATE),
                AddTag("loyaltyReload", TRANCODE_LOYALTYRELOAD),
                AddTag("loyaltyTransfer", TRANCODE_LOYALTYTRANSFER),
                AddTag("loyaltyCloseCard", TRANCODE_LOYALTYCLOSECARD),
                AddTag("loyaltyHostTotals", TRANCODE_LOYALTYHOSTTOTALS),
                AddTag("loyaltyColseBatch", TRANCODE_CLOSEBATCH),
                AddTag("checkIn",TRANCODE_CHECKIN),
                AddTag("checkOut",TRANCODE_CHECKOUT),
                AddTag("checkInOffline", TRANCODE_CHECKINOFFLINE),
                AddTag("checkOutOffline", TRANCODE_CHECKOUTOFFLINE),
                AddTag("reauth",TRANCODE_REAUTH),
                AddTag("updateCheckIn", TRANCODE_UPDATECHECKIN),
                AddTag("debit", TRANCODE_DEBIT),
                AddTag("tokenSale", TRANCODE_TOKENSALE),
                AddTag("tokenRefund", TRANCODE_TOKENREFUND),
                AddTag("tokenSaleOffline", TRANCODE_TOKENSALEOFFLINE),
                AddTag("tokenDebit", TRANCODE_TOKENDEBIT),
                AddTag("batchReview",TRANCODE_BATCHREVIEW),
                AddTag("reprint",TRANCODE_REPRINT),
                AddTag("cashierSignOn",TRANCODE_CASHIERSIGNON),
                AddTag("enableTrainingMode", TRANCODE_ENABLETRAININGMODE),
                AddTag("disableTrainingMode", TRANCODE_DISABLETRAININGMODE),
                AddTag("printIssuerTotals", TRANCODE_PRINTISSUERTOTALS),
                AddTag("printAudit",TRANCODE_PRINTAUDIT),
                AddTag("inquireData",TRANCODE_INQUIREDATA),
                AddTag("commTest", TRANCODE_COMMTEST),
                AddTag("ecrCommand", TRANCODE_ECRCOMMAND),
                AddTag("cancel",TRANCODE_CANCEL),
                AddTag("sendTransactionData", TRANCODE_SENDTRANSACTIONDATA),
                AddTag("TerminalHeartbeat", TRANCODE_TERMINALHEARTBEAT),

            };
        /// <summary>
        /// Copies exactly two bytes into the row's own array. A source shorter than two bytes makes
        /// Array.Copy throw ArgumentException, and any bytes past the second are ignored.
        /// </summary>
        public static Tag_Field AddTag(string field,byte[]tag)
        {
            Tag_Field tmp = new Tag_Field();
            tmp.FieldName = field;
            Array.Copy(tag, tmp.tag, 2);

            return tmp;
        }

        public static byte[] GetTLVValueFromName(string fieldName)
        {
            // Returns a freshly allocated array, so a caller can change it without touching the
            // table. When no row matches, including when fieldName is null, nothing is copied and
            // the array comes back as allocated.
            byte[] hexvalue = new byte[2];
            for (int i = 0; i < tagfields.Length; ++i)
            {
                // string.Equals(string) compares ordinally and case-sensitively. For example,
                // "Sale" or "sale " finds no row, while "sale" finds TRANCODE_SALE.
                if (tagfields[i].FieldName.Equals(fieldName))
                {
                    Array.Copy(tagfields[i].tag, hexvalue, 2);
                    break;
                }
            }
            return hexvalue;
        }


        /// <summary>
        /// Returns the name of the first row whose tag equals the given bytes, or null when no row
        /// matches.
        /// </summary>
        public static String GetFieldNameFromTag(byte[] tag)
        {
            string fieldname = null;
            for (int i = 0; i < tagfields.Length; ++i)
            {
                // SequenceEqual also compares lengths, so a one-byte or three-byte input never
                // matches. A null tag makes SequenceEqual throw ArgumentNullException.
                if (tag.SequenceEqual(tagfields[i].tag))
                {
                    fieldname = tagfields[i].FieldName;
                    break;
                }
            }
            return fieldname;
        }
    }
}
