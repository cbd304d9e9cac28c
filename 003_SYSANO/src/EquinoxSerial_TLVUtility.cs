/*
 * Checks a framed serial message and, if it passes, parses it into the shared static
 * TLVInStructure. TLV_Structure_Validation checks the STX start byte, the ETX second-to-last byte,
 * the declared length, the trailing LRC through LRCChecking, and a fixed ten-byte transport
 * header. It then copies the header fields and walks the tag-length-value fields after the FS
 * byte. LRCChecking recomputes the checksum with GetLRC, an XOR over the bytes between STX and the
 * LRC byte.
 */
using SYSANO.Moneris;
using System;
using static SYSANO.EquinoxSerial_TLVStructure;
using System.Linq;
namespace SYSANO
{
    class EquinoxSerial_TLVUtility
    {
        static byte EquinoxSerial_STX = 0x02;
        static byte EquinoxSerial_ETX = 0x03;
        static byte EquinoxSerial_ACK = 0x06;
        static byte EquinoxSerial_NACK = 0x15;
        static byte EquinoxSerial_FS = 0x1c;
        private static WindowsEventLog WinLog = new WindowsEventLog();
        /// <summary>
        /// Returns false at the first failed check. The parsed fields list is cleared only after
        /// every framing check has passed, so an early rejection keeps the previous message's
        /// fields, while a rejection inside the field loop leaves a partial list.
        /// </summary>
        public static bool TLV_Structure_Validation(byte[] TLV_Msg)
        {
            WinLog.WriteInfo("gonna validate below message:");
            Utility.dumpData(TLV_Msg, TLV_Msg.Length);
            if(TLV_Msg[0]!= EquinoxSerial_STX)
            {
                WinLog.WriteWarning("index 0 does not equal to STX");
                return false;
            }
            if(TLV_Msg[TLV_Msg.Length-2] != EquinoxSerial_ETX)
            {
                WinLog.WriteWarning("index " + 
                    (TLV_Msg.Length - 2) + " is not ETX");
                return false;
            }
            byte[] LLLLBuffer = new byte[2];
            Array.Copy(TLV_Msg, 1, LLLLBuffer, 0, 2);
            int len =Utility.ConvertBCDToInt(LLLLBuffer);
            // The frame adds five bytes to the declared length: STX, two length bytes, ETX and
            // LRC. For example, a declared length of 30 requires a 35-byte message.
            if(len+5 != TLV_Msg.Length)
            {
                WinLog.WriteWarning("Length error, get len LLLL is: " + len);
                return false;
            }
            if(!LRCChecking( TLV_Msg))
            {
                WinLog.WriteWarning("LRC Checking fail");
                return false;
            }
            byte[] TransportHeader = new byte[] { 0x36, 0x30, 0x30, 0x30, 0x30, 0x30, 0x30, 0x30, 0x30, 0x30 };
            byte[] TransportHeaderrecv = new byte[10];
            Array.Copy(TLV_Msg, 3, TransportHeaderrecv, 0, 10);
            if(!TransportHeader.SequenceEqual(TransportHeaderrecv))
            {
                WinLog.WriteWarning("transport header is not correct");
                return false;
            }
            // The header fields sit at fixed positions and byte 19 is not read. These fields are
            // written before the FS check below, so they change even when that check fails.
            TLVInStructure.version = TLV_Msg[13];
            TLVInStructure.indictor = TLV_Msg[14];
            Array.Copy(TLV_Msg, 15, TLVInStructure.TranCode,0,2);
            Array.Copy(TLV_Msg, 17, TLVInStructure.RespCode, 0, 2);
            if (TLV_Msg[20] != EquinoxSerial_FS)
            {
                WinLog.WriteWarning("FS is not there");
                return false;
            }
            try
            {
                TLVInStructure.fields.Clear();
            }
            catch (Exception e)
            {
                WinLog.WriteErrorLog("clear fields get exception: " + e.Message);
                return false;
            }
            // Each field is a two-byte tag, two length bytes and the value, and the loop's own i++
            // skips one byte after each value. Example: for a field at 21 with length 3, the tag
            // is at 21-22, the length at 23-24 and the value at 25-27, so the next tag is read at
            // 29.
            for (int i = 21; i < (TLV_Msg.Length - 3); i++)
            {
                Fields newfield = new Fields();
                Array.Copy(TLV_Msg, i, newfield.tag, 0, 2);
                newfield.name = EquinoxSerial_TLVTags.GetFieldNameFromTag(newfield.tag);

                i += 2;
                int fieldLen = 0;
                byte[] fieldbuffer = new byte[2];
                Array.Copy(TLV_Msg, i, fieldbuffer, 0, 2);
                fieldLen = Utility.ConvertBCDToInt(fieldbuffer);
                if (fieldLen <= 0)
                {
                    WinLog.WriteWarning("Field length is less than zero: " + fieldLen);
                    return false;
                }
                if ((i+fieldLen)>TLV_Msg.Length)
                {
                    WinLog.WriteWarning("i: " + i +" + "+ fieldLen + "is larger than the message length: "+TLV_Msg.Length);
                    return false;
                }
                i += 2;
                newfield.value = new byte[fieldLen];
                Array.Copy(TLV_Msg, i, newfield.value, 0, fieldLen);
                i += fieldLen;
                TLVInStructure.fields.Add(newfield);




            }
            return true;
        }
        /// <summary>
        /// Repeats the STX and ETX checks so it can be called on its own. It then XORs bytes 1
        /// through len-2 (everything after STX, up to and including ETX) and compares the result
        /// with the last byte.
        /// </summary>
        public static bool LRCChecking(byte[] msg)
        {
            int len = msg.Length;
            if (msg[0] != EquinoxSerial_STX)
            {
                return false;
            }
            if(msg[len-2] != EquinoxSerial_ETX)
            {
                return false;
            }
            byte[] lrctest = new byte[len-2];
            Array.Copy(msg, 1, lrctest, 0, len - 2);
            
            byte lrc = GetLRC(lrctest);
            byte lrcorg = msg[len - 1];
            WinLog.WriteInfo("lrc: " + lrc + " , lrcorg: " + lrcorg);
            if (GetLRC(lrctest).Equals(msg[len-1]))


            {
               
                return true;

            }
            return false;
        }

        /// <summary>
        /// XOR-folds every byte; for example, {0x01, 0x02, 0x03} gives 0x01^0x02 = 0x03, then
        /// 0x03^0x03 = 0x00. Reads code[0] first, so it needs at least one byte.
        /// </summary>
        public static byte GetLRC(byte[] code)
        {
            byte lrcTemp = code[0];
            for (int i = 1; i < code.Length; i++)
            {
                lrcTemp = (byte)(lrcTemp ^ code[i]);
            }
            WinLog.WriteInfo("get lrc: " + lrcTemp);
            return lrcTemp;
        }
    }
}
