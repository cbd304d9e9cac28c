/*
 * Static helpers for hex dumps to the event log, ASCII conversion, packing and unpacking numbers
 * as BCD, and Base64. The only shared state is the log instance.
 */
using System;
using System.Linq;
using System.Text;

namespace SYSANO
{
    class Utility
    {

        private static WindowsEventLog WinLog = new WindowsEventLog();

        /// <summary>
        /// Splits on single spaces and parses each token as base 16, so "02 1c" gives {0x02, 0x1C};
        /// a non-hex token throws FormatException.
        /// </summary>
        public static byte[] hexstringtoHex(string hexstring)
        {
            string[] sArray = hexstring.Split(' ');

            byte[] outdata = new byte[sArray.Length];
            int i = 0;
            foreach (string s in sArray)
            {
                outdata[i] = Convert.ToByte(s, 16);
                i++;
            }
            return outdata;
        }


        /// <summary>
        /// Writes each byte as two lowercase hex digits followed by a space, with a line break
        /// after every 16 bytes; {0x02, 0xAB} gives "02 ab ". lenght must not exceed indata.Length.
        /// </summary>
        public static void dumpData(string title, byte[] indata, int lenght)
        {
            string dumpstr = "";
            int comma = 0;
            for (var i = 0; i < lenght; i++)
            {
                int tmp = indata[i];
                if (tmp < 0x10) dumpstr += "0";
                dumpstr += Convert.ToString(tmp, 16);
                dumpstr += " ";
                comma++;
                if (comma == 16)
                {
                    comma = 0;
                    dumpstr += "\r\n";
                }
            }
            WinLog.WriteInfo(title + "\r\n" + dumpstr);

        }
        /// <summary>
        /// DumpData
        /// </summary>
        /// <param name="indata"></param>
        /// <param name="lenght"></param>
        public static void dumpData(byte[] indata, int lenght)
        {

            string dumpstr = "";
            int comma = 0;
            for (var i = 0; i < lenght; i++)
            {
                int tmp = indata[i];
                if (tmp < 0x10) dumpstr += "0";
                dumpstr += Convert.ToString(tmp, 16);
                dumpstr += " ";
                comma++;
                if (comma == 16)
                {
                    comma = 0;
                    dumpstr += "\r\n";
                }
            }
            // Same format as the titled overload, but without a title line.
            WinLog.WriteInfo(dumpstr);


        }


        public static String bytostring(byte[] indata)
        {

            // Bytes above 0x7F are decoded as '?'.
            return System.Text.Encoding.ASCII.GetString(indata);

        }

        public static byte[] stringtobytes(string indata)
        {

            // Characters outside ASCII are encoded as '?' (0x3F).
            return System.Text.Encoding.ASCII.GetBytes(indata);

        }

        /// <summary>
        /// Left-pads the decimal digits to 2 × howManyBytes and packs two digits per byte, high
        /// nibble first: 123 with 2 bytes gives "0123", then {0x01, 0x23}. A number with more
        /// digits than fit, such as 12345 in 2 bytes, writes past the array and throws
        /// IndexOutOfRangeException.
        /// </summary>
        public static byte[] ConvertBigIntToBcd(long numberToConvert, int howManyBytes)
        {
            byte[] bcd = new byte[howManyBytes];
            string totalString = numberToConvert.ToString();

            string evenOdd = string.Empty;

            int maxLengthforPass1 = howManyBytes * 2; //1 byte is equal to 2 BCD digits.

            int len = totalString.Length; //Get the total number of digits in the input numberToConvert.

            if (len < maxLengthforPass1)
            {
                for (int i = 0; i < (maxLengthforPass1 - len); i++)
                {
                    totalString = "0" + totalString; //left pad zeros up to the size if the data is shorter.
                }
            }


            //Initialize all the bcd bytes to 0xFF
            for (int j = 0; j < howManyBytes; j++)
            {
                bcd[j] = 0xFF;
            }


            for (int i = 0; i < totalString.Length; i++)
            {

                evenOdd += totalString[i].ToString(); //build a 2 digit string from the same

                if (i == totalString.Length - 1 && i % 2 == 0)
                {


                    bcd[i / 2] = 0xF;
                    bcd[i / 2] |= (byte)((int.Parse(evenOdd) % 10) << 4);

                }
                if (i % 2 == 0)
                    continue;

                int value = int.Parse(evenOdd); //convert it to an integer. First Iteration its 00,Second Iteration 01, Third Iteration 02 and so on.

                bcd[((i - 1) / 2)] = (byte)(value % 10);
                bcd[((i - 1) / 2)] |= (byte)((value / 10) << 4);
                evenOdd = string.Empty;
            } // i

            return bcd;
        }

        /// <summary>
        /// Reads each byte's hex text as decimal digits: {0x01, 0x23} gives "0123", then 123. A
        /// nibble above 9, such as 0x1A, an empty array, or a value above Int32.MaxValue, such as
        /// five bytes of 0x99, fails to parse and returns -1.
        /// </summary>
        public static int ConvertBCDToInt(byte[] bcd)
        {
            string tmpRet = "";
            int comma = 0;
            int ret = -1;
            try
            {
                for (var i = 0; i < bcd.Length; i++)
                {
                    int tmp = bcd[i];
                    if (tmp < 0x10) tmpRet += "0";
                    tmpRet += Convert.ToString(tmp, 16);
                    comma++;
                    if (comma == 16)
                    {
                        comma = 0;
                        tmpRet += "\r\n";
                    }
                }
                ret = Int32.Parse(tmpRet);

            }
            catch (Exception ex)
            {
                WinLog.WriteErrorLog("ConvertBCDToInt get exception: " + ex.Message);
                ret = -1;
            }
            return ret;

        }

        public static string ToBase64(byte[] array)
        {
            try
            {
                // A null array throws inside ToBase64String and is returned as "".
                return System.Convert.ToBase64String(array);
            }
            catch (Exception)
            {
                return "";
            }
        }
    }
}
