/*
 * Defines the two-byte codes of the TLV fields, each byte pair being the two ASCII characters
 * noted beside it, and a tagfields table that pairs each code with a field name. AddTag builds the
 * table entries and is also used by EquinoxSerial_ResponseCode for its own table.
 * GetTLVValueFromName and GetFieldNameFromTag look up in opposite directions with a linear scan
 * from the start that stops at the first match, so if a name or code were listed twice the earlier
 * entry would win. The table holds copies of the TAG_* arrays, so writes to a TAG_* array after
 * initialization do not reach it.
 */
using System;
using System.Linq;

namespace SYSANO
{
    /// <summary>
    /// Each code exists twice: as a public TAG_* array that other code compares against, and as a
    /// copy inside tagfields that the lookup methods search. Adding a tag therefore needs both a
    /// TAG_* line and an AddTag entry; a TAG_* without an entry is invisible to the lookups.
    /// </summary>
    class EquinoxSerial_TLVTags
    {
        //Authorization
        public static byte[] TAG_TRANSACTIONRESPONSE = { 0x30, 0x30 }; //"00";
        /// <summary>
        /// Codes in this group are ASCII digit pairs. "00" shares its bytes with RESPONSE_APPROVED,
        /// but the two tables are searched by separate methods, so a lookup here never returns a
        /// response-code name.
        /// </summary>
        public static byte[] TAG_AUTHORIZATIONCODE = { 0x30, 0x31 }; //"01";
        public static byte[] TAG_HOSTRESPONSETEXT = { 0x30, 0x32, }; //"02";
        public static byte[] TAG_TRANSACTIONDATE = { 0x30, 0x33 }; //"03";
        public static byte[] TAG_TRANSACTIONTIME = { 0x30, 0x34 }; //"04";
        public static byte[] TAG_MERCHANTNAME = { 0x31, 0x32 }; //"12";
        public static byte[] TAG_TERMINALNUMBER = { 0x31, 0x36 };//"16";
        public static byte[] TAG_PAN = { 0x33, 0x30 }; //"30";
        public static byte[] TAG_EXP = { 0x33, 0x31 };//"31";
        public static byte[] TAG_AMOUNT = { 0x34, 0x30 }; //"40";
        public static byte[] TAG_TIPAMOUNT = { 0x34, 0x31 };//"41";
        public static byte[] TAG_CASHAMOUNT = { 0x34, 0x32 };//"42";
        public static byte[] TAG_TAXAMOUNT = { 0x34, 0x33 };//"43";
        public static byte[] TAG_BALANCEAMOUNT1 = { 0x34, 0x34 }; //"44";
        public static byte[] TAG_BALANCEAMOUNT2 = { 0x34, 0x35 }; //"45";
        public static byte[] TAG_LOYALTYLEVEL = { 0x34, 0x36 }; //"46";
        public static byte[] TAG_TRANSACTIONID = { 0x34, 0x37 }; //"47";
        public static byte[] TAG_LOYALTYPOINTS = { 0x34, 0x38 }; //"48";
        public static byte[] TAG_ADDITIONALTIPAMOUNT = { 0x34, 0x39 }; //"49";
        //Settlement
        public static byte[] TAG_BATCH = { 0x35, 0x30 }; //"50";
        /// <summary>
        /// The settlement codes skip "51" and "52"; a tag with those bytes has no entry, so
        /// GetFieldNameFromTag returns null for it.
        /// </summary>
        public static byte[] TAG_BATCHRECORDCOUNT = { 0x35, 0x33 }; //"53";
        //Avs
        public static byte[] TAG_INVOICE = { 0x36, 0x35 }; //"65";
        //Data Stored
        public static byte[] TAG_ZIPCODE = { 0x41, 0x31 }; //"A1";      
        /// <summary>
        /// Four tags share this line and only the last has its code comment; tagfields lists the
        /// same four, in the same order, on a single line.
        /// </summary>
        public static byte[] TAG_ADDRESS = { 0x41, 0x32 }; public static byte[] TAG_CHECKINDATE = { 0x43, 0x49 }; public static byte[] TAG_CHECKOUTDATE = { 0x43, 0x4F }; public static byte[] TAG_CHECKOUTCARDTYPE = { 0x43, 0x54 };  //"CT";
        //Extra Request Fields
        public static byte[] TAG_ISSUERNAME = { 0x44, 0x32 };  //"D2";
        public static byte[] TAG_RRN = { 0x44, 0x33 };  //"D3";
        public static byte[] TAG_CARDTYPE = { 0x44, 0x34 };   //"D4";
        public static byte[] TAG_CARDHOLDERNAME = { 0x44, 0x35 };   //"D5";
        public static byte[] TAG_ACQUIRERNAME = { 0x44, 0x36 };   //"D6";
        public static byte[] TAG_CARDRANGEID = { 0x44, 0x37 };  //"D7";     
        public static byte[] TAG_DONATIONAMOUNT = { 0x44, 0x4E }; //"DN";
        /// <summary>
        /// GetResultInJSONAndSend compares each incoming field's tag against this array with
        /// SequenceEqual to decide how the signature bytes are encoded, so changing these bytes
        /// changes which field gets that handling.
        /// </summary>
        public static byte[] TAG_SIGNATURECAPTUREDATA = { 0x44, 0x53 };   //"DS";
        public static byte[] TAG_EMAILADDRESS = { 0x45, 0x41 };  //"EA";
        public static byte[] TAG_EMVAPPEFFECTIVEDATE = { 0x45, 0x44 };   //"ED";
        public static byte[] TAG_EMVAPPID = { 0x45, 0x46 };   //"EF";
        public static byte[] TAG_EMVAPPNAME = { 0x45, 0x47 };  //"EG";
        public static byte[] TAG_EMVAPPCRYPTOGRAM = { 0x45, 0x48 };  //"EH";      
        public static byte[] TAG_EMVTVR = { 0x45, 0x4A };//"EJ";       
        public static byte[] TAG_POSENTRYMODE = { 0x45, 0x4B };//"EK";
        public static byte[] TAG_CASHIERID = { 0x46, 0x32 };  //"F2";       
        public static byte[] TAG_FOLIO = { 0x46, 0x4E };   //"FN";
        //DCC Response
        public static byte[] TAG_DCCPRODUCTCODE = { 0x47, 0x30 };  //"G0";
        /// <summary>
        /// The DCC codes run from G0 to G9 and then continue with GA and GB, moving on to ASCII
        /// letters after the digits, as the host totals do below.
        /// </summary>
        public static byte[] TAG_DCCFOREIGNAMOUNT = { 0x47, 0x31 };  //"G1";
        public static byte[] TAG_DCCFOREIGNTIPAMOUNT = { 0x47, 0x32 };   //"G2";
        public static byte[] TAG_DCCEXCHANGERATE = { 0x47, 0x33 };   //"G3";
        public static byte[] TAG_DCCLOCALCURRENCY = { 0x47, 0x34 };  //"G4";       
        public static byte[] TAG_DCCFOREIGNCURRENCY = { 0x47, 0x35 };  //"G5";
        public static byte[] TAG_DCCEXCHANGERATEFORMAT = { 0x47, 0x36 };//"G6";
        public static byte[] TAG_DCCOUTPUT = { 0x47, 0x37 };//"G7";
        public static byte[] TAG_DCCFOREIGNCASHBACKAMOUNT = { 0x47, 0x38 };//"G8";  
        public static byte[] TAG_DCCFOREIGNTAXAMOUNT = { 0x47, 0x39 }; //"G9";     
        public static byte[] TAG_DCCCURRENCYSELECTIONFEE = { 0x47, 0x41 }; //"GA";       
        public static byte[] TAG_DCCCONVERSIONRATESOURCE = { 0x47, 0x42 }; //"GB";
        public static byte[] TAG_GATEWAYID = { 0x47, 0x49 };   //"GI";
        public static byte[] TAG_TERMINALSOFTWAREVERSION = { 0x4A, 0x34 };  //"J4";
        public static byte[] TAG_NIGHTSTAY = { 0x4E, 0x53 };  //"NS";
        public static byte[] TAG_OPERATIONALSTATUS = { 0x4F, 0x53 };  //"OS";
        /// <summary>
        /// Shares "PA" with RESPONSE_PARTIALAPPORVAL in EquinoxSerial_ResponseCode: the same two
        /// bytes name a field here and a response code there, so the table being searched decides
        /// the meaning.
        /// </summary>
        public static byte[] TAG_PARTIALAPPROVALTYPE = { 0x50, 0x41 };  //"PA";
        public static byte[] TAG_PROGRAMID = { 0x50, 0x49 };  //"PI";
        public static byte[] TAG_RECURRINGID = { 0x52, 0x30 };   //"R0";
        public static byte[] TAG_RECURRINGNUMER = { 0x52, 0x31 };   //"R1";       
        public static byte[] TAG_ENABLERECEIPTCAPTURED = { 0x52, 0x43 };  //"RC";
        public static byte[] TAG_RECEIPTIMAGE = { 0x52, 0x49 };  //"RI";
        public static byte[] TAG_ROOM = { 0x52, 0x4E };//"RN";
        public static byte[] TAG_ROOMRATE = { 0x52, 0x52 };    //"RR";
        //Host Totals
        public static byte[] TAG_HOSTTOTALSTYPE = { 0x54, 0x30 };  //"T0";
        /// <summary>
        /// Counts and amounts alternate after T0. Count n is code T(2n-1) and amount n is code
        /// T(2n), so amount 5 would be position 10, which continues past T9 as 'A' (0x41), giving
        /// TA.
        /// </summary>
        public static byte[] TAG_HOSTTOTALSCOUNT1 = { 0x54, 0x31 };  //"T1";       
        public static byte[] TAG_HOSTTOTALSAMOUNT1 = { 0x54, 0x32 };   //"T2";
        public static byte[] TAG_HOSTTOTALSCOUNT2 = { 0x54, 0x33 };   //"T3"; 
        public static byte[] TAG_HOSTTOTALSAMOUNT2 = { 0x54, 0x34 }; //"T4";  
        public static byte[] TAG_HOSTTOTALSCOUNT3 = { 0x54, 0x35 }; //"T5";       
        public static byte[] TAG_HOSTTOTALSAMOUNT3 = { 0x54, 0x36 };//"T6";
        public static byte[] TAG_HOSTTOTALSCOUNT4 = { 0x54, 0x37 };//"T7";
        public static byte[] TAG_HOSTTOTALSAMOUNT4 = { 0x54, 0x38 }; //"T8";     
        public static byte[] TAG_HOSTTOTALSCOUNT5 = { 0x54, 0x39 }; //"T9";      
        public static byte[] TAG_HOSTTOTALSAMOUNT5 = { 0x54, 0x41 }; //"TA";       
        /// <summary>
        /// TK, and TC further down, also start with 'T' (0x54), but their second bytes 0x4B and
        /// 0x43 are not used by any host-totals code, so each code stays unique.
        /// </summary>
        public static byte[] TAG_TOKEN = { 0x54, 0x4B };   //"TK";
        //Undocumented
        public static byte[] TAG_APPUPDATE = { 0x55, 0x50 };   //"UP";

        public static byte[] TAG_EXTRACHANGESROOMSERVICE = { 0x58, 0x30 }; //X0
        public static byte[] TAG_EXTRACHANGESGIFTSHOP = { 0x58, 0x31 }; //X1
        public static byte[] TAG_EXTRACHANGESMINIBAR = { 0x58, 0x32 }; //X2
        public static byte[] TAG_EXTRACHANGESTELEPHONE = { 0x58, 0x33 }; //X3
        public static byte[] TAG_EXTRACHANGESLAUNDRY = { 0x58, 0x34 }; //X4       
        public static byte[] TAG_EXTRACHANGESOTHER = { 0x58, 0x35 }; //X5
        /// <summary>
        /// Listed with the X and Y codes, but its first byte is 'T' (0x54). Its entry name
        /// "Command" starts with a capital letter, as do the three terminal entries, and
        /// GetTLVValueFromName matches case exactly, so "command" finds nothing.
        /// </summary>
        public static byte[] TAG_COMMAND = { 0x54, 0x43 }; //TC
        public static byte[] TAG_TERMINALTYPE = { 0x59, 0x30 }; //Y0
        public static byte[] TAG_TERMINALMODEL = { 0x59, 0x31 }; //Y1
        public static byte[] TAG_TERMINALID = { 0x59, 0x32 };//Y2



        /// <summary>
        /// One table row: a field name and its own two-byte copy of the code.
        /// </summary>
        public class Tag_Field
        {
            public string FieldName;
            /// <summary>
            /// Preallocated to two bytes because AddTag copies into it instead of assigning the
            /// caller's array.
            /// </summary>
            public byte[] tag = new byte[2]; 
        }
      

        /// <summary>
        /// Static initializers run in textual order, so every TAG_* referenced here must be
        /// declared above this field. The order of the entries is the order in which both lookups
        /// scan.
        /// </summary>
        public static Tag_Field[] tagfields = new Tag_Field[]
     {
            //Authorization
            AddTag("transactionResponse", TAG_TRANSACTIONRESPONSE), //"00";
            AddTag("authorizationCode", TAG_AUTHORIZATIONCODE), //"01";
            AddTag("hostResponseText", TAG_HOSTRESPONSETEXT), //"02";
            AddTag("transactionDate", TAG_TRANSACTIONDATE), //"03";
            AddTag("transactionTime", TAG_TRANSACTIONTIME), //"04";
            AddTag("merchantName", TAG_MERCHANTNAME), //"12";
            AddTag("terminalNumber", TAG_TERMINALNUMBER),//"16";
            AddTag("pan", TAG_PAN), //"30";
           AddTag("exp", TAG_EXP),//"31";
            AddTag("amount", TAG_AMOUNT), //"40";
            AddTag("tipAmount", TAG_TIPAMOUNT),//"41";
            AddTag("cashAmount", TAG_CASHAMOUNT),//"42";
            AddTag("taxAmount", TAG_TAXAMOUNT),//"43";
            AddTag("balanceAmount1", TAG_BALANCEAMOUNT1), //"44";
            AddTag("balanceAmount2", TAG_BALANCEAMOUNT2), //"45";
            AddTag("loyaltyLevel", TAG_LOYALTYLEVEL), //"46";
            AddTag("transactionId", TAG_TRANSACTIONID), //"47";
            AddTag("loyaltyPoints", TAG_LOYALTYPOINTS), //"48";
            AddTag("additionalTipAmount", TAG_ADDITIONALTIPAMOUNT), //"49";
            //Settlement
            AddTag("batch", TAG_BATCH), //"50";
            AddTag("batchRecordCount", TAG_BATCHRECORDCOUNT), //"53";
            //Avs
            AddTag("invoice", TAG_INVOICE), //"65";
            //Data Stored
            AddTag("zipCode", TAG_ZIPCODE),        //"A1";      
            AddTag("address", TAG_ADDRESS), AddTag("checkInDate", TAG_CHECKINDATE), AddTag("checkOutDate", TAG_CHECKOUTDATE), AddTag("checkOutCardType", TAG_CHECKOUTCARDTYPE), //"CT";
                                                    //Extra Request Fields
            AddTag("issuerName", TAG_ISSUERNAME),  //"D2";
            AddTag("rrn", TAG_RRN),  //"D3";
            AddTag("cardType", TAG_CARDTYPE),   //"D4";
            AddTag("cardholderName", TAG_CARDHOLDERNAME),   //"D5";
            AddTag("acquirerName", TAG_ACQUIRERNAME),   //"D6";
            AddTag("cardRangeId", TAG_CARDRANGEID),  //"D7";     
            AddTag("donationAmount", TAG_DONATIONAMOUNT), //"DN";
            AddTag("signatureCaptureData", TAG_SIGNATURECAPTUREDATA),   //"DS";
            AddTag("emailAddress", TAG_EMAILADDRESS),  //"EA";
            AddTag("emvAppEffectiveDate", TAG_EMVAPPEFFECTIVEDATE),   //"ED";
            AddTag("emvAppId", TAG_EMVAPPID),   //"EF";
            AddTag("emvAppName", TAG_EMVAPPNAME),  //"EG";
            AddTag("emvAppCryptogram", TAG_EMVAPPCRYPTOGRAM),  //"EH";       
            AddTag("emvTvr", TAG_EMVTVR),//"EJ";
            AddTag("posEntryMode", TAG_POSENTRYMODE),//"EK";
            AddTag("cashierId", TAG_CASHIERID),  //"F2";       
            AddTag("folio", TAG_FOLIO),   //"FN";
            //DCC Response
            AddTag("dccProductCode", TAG_DCCPRODUCTCODE),  //"G0";
            AddTag("dccForeignAmount", TAG_DCCFOREIGNAMOUNT),  //"G1";
            AddTag("dccForeignTipAmount", TAG_DCCFOREIGNTIPAMOUNT),   //"G2";
            AddTag("dccExchangeRate", TAG_DCCEXCHANGERATE),   //"G3";
            AddTag("dccLocalCurrency", TAG_DCCLOCALCURRENCY),  //"G4";       
            AddTag("dccForeignCurrency", TAG_DCCFOREIGNCURRENCY),  //"G5";
            AddTag("dccExchangeRateFormat", TAG_DCCEXCHANGERATEFORMAT),//"G6";
            AddTag("dccOutput", TAG_DCCOUTPUT),//"G7";
            AddTag("dccForeignCashBackAmount", TAG_DCCFOREIGNCASHBACKAMOUNT),//"G8";  
            AddTag("dccForeignTaxAmount", TAG_DCCFOREIGNTAXAMOUNT), //"G9";     
            AddTag("dccCurrencySelectionFee", TAG_DCCCURRENCYSELECTIONFEE), //"GA";       
            AddTag("dccConversionRateSource", TAG_DCCCONVERSIONRATESOURCE), //"GB";
            AddTag("gatewayId", TAG_GATEWAYID),   //"GI";
            AddTag("terminalSoftwareVersion", TAG_TERMINALSOFTWAREVERSION),  //"J4";
            AddTag("nightStay", TAG_NIGHTSTAY),  //"NS";
            AddTag("operationalStatus", TAG_OPERATIONALSTATUS),  //"OS";
            AddTag("partialApprovalType", TAG_PARTIALAPPROVALTYPE),  //"PA";
            AddTag("programId", TAG_PROGRAMID),  //"PI";
            AddTag("recurringId", TAG_RECURRINGID),   //"R0";
            AddTag("recurringNumber", TAG_RECURRINGNUMER),   //"R1";       
            AddTag("enableReceiptCapture", TAG_ENABLERECEIPTCAPTURED),  //"RC";
            AddTag("receiptImage", TAG_RECEIPTIMAGE),  //"RI";
            AddTag("room", TAG_ROOM),//"RN";
            AddTag("roomRate", TAG_ROOMRATE),    //"RR";
            //Host Totals
            AddTag("hostTotalsType", TAG_HOSTTOTALSTYPE),  //"T0";
            AddTag("hostTotalsCount1", TAG_HOSTTOTALSCOUNT1),  //"T1";       
            AddTag("hostTotalsAmount1", TAG_HOSTTOTALSAMOUNT1),   //"T2";
            AddTag("hostTotalsCount2", TAG_HOSTTOTALSCOUNT2),   //"T3"; 
            AddTag("hostTotalsAmount2", TAG_HOSTTOTALSAMOUNT2), //"T4";  
            AddTag("hostTotalsCount3", TAG_HOSTTOTALSCOUNT3), //"T5";       
            AddTag("hostTotalsAmount3", TAG_HOSTTOTALSAMOUNT3),//"T6";
            AddTag("hostTotalsCount4", TAG_HOSTTOTALSCOUNT4),//"T7";
            AddTag("hostTotalsAmount4", TAG_HOSTTOTALSAMOUNT4), //"T8";     
            AddTag("hostTotalsCount5", TAG_HOSTTOTALSCOUNT5), //"T9";      
            AddTag("hostTotalsAmount5", TAG_HOSTTOTALSAMOUNT5), //"TA";       
            AddTag("token", TAG_TOKEN),   //"TK";
            //Undocumented
            AddTag("appUpdate", TAG_APPUPDATE),   //"UP";

            AddTag("extraChargesRoomService", TAG_EXTRACHANGESROOMSERVICE), //X0
            AddTag("extraChargesGiftShop", TAG_EXTRACHANGESGIFTSHOP), //X1
            AddTag("extraChargesMiniBar", TAG_EXTRACHANGESMINIBAR), //X2
            AddTag("extraChargesTelephone", TAG_EXTRACHANGESTELEPHONE), //X3
            AddTag("extraChargesLaundry", TAG_EXTRACHANGESLAUNDRY), //X4       
            AddTag("extraChargesOther", TAG_EXTRACHANGESOTHER), //X5
            AddTag("Command", TAG_COMMAND), //TC
            AddTag("TerminalType", TAG_TERMINALTYPE), //Y0
            AddTag("TerminalModel", TAG_TERMINALMODEL), //Y1
            AddTag("TerminalID", TAG_TERMINALID)//Y2

     };

        /// <summary>
        /// Array.Copy takes exactly two bytes. A longer tag is cut to its first two bytes, and a
        /// shorter or null one throws, which during a static initializer surfaces as a
        /// TypeInitializationException for the class.
        /// </summary>
        public static Tag_Field AddTag(string field, byte[] tag)
        {
            Tag_Field tag_field = new Tag_Field();
            tag_field.FieldName = field;
            Array.Copy(tag, tag_field.tag, 2);
            return tag_field;
        }
                       

        /// <summary>
        /// Example: "amount" is the tenth entry (index 9), so the loop stops there and returns a
        /// new array holding 0x34, 0x30. A name with no entry, including null, returns two zero
        /// bytes, which match no code in this table.
        /// </summary>
        public static byte[] GetTLVValueFromName(string fieldName)
        {
          
            // A fresh array is filled by copy on every call, so a caller that writes into the
            // result does not alter tagfields.
            byte[] ret = new byte[2];
            for (int i = 0; i < tagfields.Length; i++)
            {
                // string.Equals is ordinal and case-sensitive.
                if (tagfields[i].FieldName.Equals(fieldName))
                {
                    Array.Copy(tagfields[i].tag, ret, 2);
                    break;
                }
            }

            return ret;
        }

        /// <summary>
        /// Example: the bytes 0x44, 0x53 match the signatureCaptureData entry, and that name is
        /// returned. The tag must be exactly two bytes to match; a null tag makes SequenceEqual
        /// throw ArgumentNullException, and a code with no entry returns null.
        /// </summary>
        public static string GetFieldNameFromTag(byte[] tag)
        {

            string ret = null;

            for (int i = 0; i < tagfields.Length; i++)
            {
                if (tag.SequenceEqual(tagfields[i].tag))
                {
                    ret = tagfields[i].FieldName;
                    break;
                }
            }
            
            return ret;
        }
    }
}
