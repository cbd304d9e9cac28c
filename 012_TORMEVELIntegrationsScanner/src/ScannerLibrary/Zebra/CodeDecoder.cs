using System.Text;

namespace TORMEVEL.Integrations.Scanner.ScannerLibrary.Zebra
{
    /// <summary>
    /// Turns the datalabel bytes of a scan into the code text; the label holds the code's characters
    /// whatever its symbology (datatype).
    /// </summary>
    public class CodeDecoder
    {
        public string Decode(int datalabelType, byte[] label)
        {
            return Encoding.ASCII.GetString(label);
        }
    }
}
