/*
 * Maps two-byte response codes to readable names and back, using a table built from the RESPONSE_*
 * arrays through EquinoxSerial_TLVTags.AddTag. GetTLVResponseFromName returns the code for a name,
 * and GetResponseNameFromTag returns the name for a code; both scan the table from the start and
 * stop at the first match.
 */
using System;
using System.Linq;

namespace SYSANO
{
    class EquinoxSerial_ResponseCode
    {
        public static byte[] RESPONSE_APPROVED = { 0x30, 0x30 }; // "00";
        public static byte[] RESPONSE_DECLINED = { 0x4E, 0x44 }; // "ND";
        public static byte[] RESPONSE_CARDERROR = { 0x45, 0x43 }; // "EC";
        public static byte[] RESPONSE_INVOICEERROR = { 0x45, 0x49 };// "EI";
        public static byte[] RESPONSE_NETWORKERROR = { 0x45, 0x4E }; //"EN";
        public static byte[] RESPONSE_PARTIALAPPORVAL = { 0x50, 0x41 }; //"PA";
        public static byte[] RESPONSE_TIMEOUTERROR = { 0x54, 0x4F }; //"TO";
        public static byte[] RESPONSE_NOTAVAILABLE = { 0x4E, 0x41 }; //"NA";
        public static byte[] RESPONSE_USERCANCEL = { 0x55, 0x43 }; //"UC";
        public static byte[] RESPONSE_UNKNOWNERROR = { 0x00, 0x00};
        public static byte[] RESPONSE_BATCHNOTEMPTY = { 0x42, 0x4E }; //"BN";
   

        /// <summary>
        /// Static initializers run in textual order, so the RESPONSE_* arrays must stay declared
        /// above this table; placed below it, AddTag would receive null and the class initializer
        /// would fail. AddTag copies the bytes, so later writes to a public RESPONSE_* array do not
        /// change the table.
        /// </summary>
        public static EquinoxSerial_TLVTags.Tag_Field[] tagfields = new EquinoxSerial_TLVTags.Tag_Field[]
        {
            EquinoxSerial_TLVTags.AddTag("approved", RESPONSE_APPROVED),
            EquinoxSerial_TLVTags.AddTag("declined", RESPONSE_DECLINED),
            EquinoxSerial_TLVTags.AddTag("cardError", RESPONSE_CARDERROR),
            EquinoxSerial_TLVTags.AddTag("invoiceError", RESPONSE_INVOICEERROR),
            EquinoxSerial_TLVTags.AddTag("networkError", RESPONSE_NETWORKERROR),
            EquinoxSerial_TLVTags.AddTag("partialApproval", RESPONSE_PARTIALAPPORVAL),
            EquinoxSerial_TLVTags.AddTag("timeoutError", RESPONSE_TIMEOUTERROR),
            EquinoxSerial_TLVTags.AddTag("notAvailable", RESPONSE_NOTAVAILABLE),
            EquinoxSerial_TLVTags.AddTag("userCancel", RESPONSE_USERCANCEL),
            EquinoxSerial_TLVTags.AddTag("unknownError", RESPONSE_UNKNOWNERROR),
            EquinoxSerial_TLVTags.AddTag("batchNotEmpty", RESPONSE_BATCHNOTEMPTY),
        };

        public static byte[] GetTLVResponseFromName(string fieldName)
        {

            // A name that matches no entry gets this array back still holding two zero bytes.
            byte[] ret = new byte[2];
            for (int i = 0; i < tagfields.Length; i++)
            {
                if (tagfields[i].FieldName.Equals(fieldName))
                {
                    Array.Copy(tagfields[i].tag, ret, 2);
                    break;
                }
            }

            return ret;
        }

        public static string GetResponseNameFromTag(byte[] tag)
        {

            string ret = null;

            for (int i = 0; i < tagfields.Length; i++)
            {
                // SequenceEqual needs the same length and the same bytes, so only a two-byte tag
                // can match, and a null tag throws.
                if (tag.SequenceEqual(tagfields[i].tag))
                {
                    ret = tagfields[i].FieldName;
                    break;
                }
            }

            // Null when the code is not in the table.
            return ret;
        }
    }
}
