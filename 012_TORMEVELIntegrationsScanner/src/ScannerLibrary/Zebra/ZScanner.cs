namespace TORMEVEL.Integrations.Scanner.ScannerLibrary.Zebra
{
    /// <summary>
    /// One scanner of the SDK's attached-scanners list, as XmlReader.ReadXmlString_AttachDetachMulti fills it.
    /// </summary>
    public class ZScanner
    {
        public string SCANNERID;
        public string SERIALNO;
        public string MODELNO;
        public string GUID;
        public string SCANNERTYPE;
        public string SCANNERFIRMWARE;
        public string SCANNERMNFDATE;
    }
}
