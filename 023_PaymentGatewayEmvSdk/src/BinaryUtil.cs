using System;
using System.Text;

namespace PaymentGateway.EmvSdk
{
    public static class BinaryUtil
    {
        /// <summary>
        /// Two lower-case hex digits a byte, so { 0x5F, 0x0A } gives "5f0a"; callers trim the 'f'
        /// padding of a PAN and split track 2 at 'd'.
        /// </summary>
        public static string ByteArrayToHexString(byte[] bytes)
        {
            StringBuilder hex = new StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes)
            {
                hex.Append(b.ToString("x2"));
            }
            return hex.ToString();
        }

        /// <summary>
        /// The value of one hex digit, either case: 'a' and 'A' give 10. Any other character throws.
        /// </summary>
        public static int GetHexVal(char hex)
        {
            int value = Uri.IsHexDigit(hex) ? Uri.FromHex(hex) : -1;
            if (value < 0)
            {
                throw new FormatException("Not a hex digit: " + hex);
            }
            return value;
        }
    }
}
