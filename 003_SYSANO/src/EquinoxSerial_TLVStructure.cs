/*
 * Turns the fields held in the static TLVInStructure into one JSON object and sends it through
 * ServiceResponse. TLVInStructure and TLVOutStructure are process-wide static state shared by
 * every caller, and init() replaces their arrays and list instead of clearing them.
 * GetResultInJSONAndSend reads TLVInStructure.fields and RespCode, so both must be filled before
 * it is called.
 */
using Newtonsoft.Json.Linq;
using CommSvr;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SYSANO
{
    public class EquinoxSerial_TLVStructure
    {
        public static inJson inPar = new inJson();
        public static WindowsEventLog WinLog = new WindowsEventLog();
        /// <summary>
        /// One TLV entry: a two-byte tag, the name used as its JSON property key, and the raw value
        /// bytes.
        /// </summary>
        public class Fields
        {
           
            public byte[] tag = new byte[2];
            public string name;
            public byte[] value;

           
        };//TLV

        public static class TLVInStructure
        {
            // Header
            public static byte version;
            public static byte indictor;
            public static byte[] TranCode = new byte[2];
            public static byte[] RespCode = new byte[2];
            public static byte MoreIndicator;
            public static List<Fields> fields = new List<Fields>();
            public static void init() {
                version = 0;
                indictor = 0;
                TranCode = new byte[2];
                RespCode = new byte[2];
                MoreIndicator = 0;
                fields = new List<Fields>();
            }

        }

        public static class TLVOutStructure
        {
            // Header
            public static byte version;
            public static byte indictor;
            public static byte[] TranCode = new byte[2];
            public static byte[] RespCode = new byte[2];
            public static byte MoreIndicator;
            public static List<Fields> fields = new List<Fields>();
            public static void init()
            {
                version = 0;
                indictor = 0;
                TranCode = new byte[2];
                RespCode = new byte[2];
                MoreIndicator = 0;
                fields = new List<Fields>();
            }
        }

        public void EquinoxSerial_TLVStructrue()
        {
        }

        public void InitStructure()
        {
        }

        /// <summary>
        /// Each field becomes one property keyed by its name, and then RespCode and RespDescription
        /// are appended. Success sends status 2000; any exception sends 2001 along with whatever
        /// properties were added before the exception.
        /// </summary>
        public static void GetResultInJSONAndSend()
       {
            JObject result = new JObject();
            try
            {
                foreach (var field in TLVInStructure.fields)
                {
                    // Only the signature-capture tag is handled specially, chosen by the
                    // EquinoxSerial_Serial.SignatureCaptureData mode: "ignore" leaves it out of
                    // the JSON, "base64" encodes it with Utility.ToBase64, and any other mode
                    // falls through to Utility.bytostring like every other field.
                    if (field.tag.SequenceEqual(EquinoxSerial_TLVTags.TAG_SIGNATURECAPTUREDATA))
                    {
                        WinLog.WriteWarning("SignatureCaptureData is: " + EquinoxSerial_Serial.SignatureCaptureData);
                        switch (EquinoxSerial_Serial.SignatureCaptureData)
                        {
                            case "ignore":
                                break;
                            case "base64":
                                String tmp = Utility.ToBase64(field.value);
                                WinLog.WriteWarning("get base64 result:" + tmp);
                                result.Add(field.name, tmp);
                                break;
                            default:
                                result.Add(field.name, Utility.bytostring(field.value));
                                break;

                        }
                    }
                    else
                        result.Add(field.name, Utility.bytostring(field.value));


                }
                // JObject.Add throws when the property name is already present, so a field named
                // RespCode or RespDescription, or two fields sharing one name, ends in the 2001
                // path.
                result.Add("RespCode", Utility.bytostring(TLVInStructure.RespCode));
                // GetResponseNameFromTag returns null for a code that is not in its table.
                result.Add("RespDescription", EquinoxSerial_ResponseCode.GetResponseNameFromTag(TLVInStructure.RespCode));
                ServiceResponse.SendResult( inPar.Type, inPar.Command, inPar.POSModel, inPar.CustomParam, "2000", "Transaction completed", result);
            }
            catch (Exception e)
            {
               
                WinLog.WriteErrorLog("Building JSON message get exception: " + e.Message);
                ServiceResponse.SendResult(inPar.Type, inPar.Command, inPar.POSModel, inPar.CustomParam, "2001", "Transaction incomplete, get exception when build JSON message: " + e.Message ,result);
            }
        }
     }
}
