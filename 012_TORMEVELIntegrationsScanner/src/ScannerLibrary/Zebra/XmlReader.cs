/*
 * Parses XML strings that describe scanner reads and scanner lists. ReadXmlString_GetCode takes
 * the data type and a hex-encoded label from a read event and returns what a CodeDecoder makes of
 * them. ReadXmlString_AttachDetachMulti walks a document of scanner entries and fills a fixed
 * array of ZScanner records plus a status string. GetAttribXMLValue pulls out a single value
 * element. Each method builds its own XmlTextReader with XmlResolver cleared, and space-separated
 * hex byte lists go through ExtractByteArray and HexToByte.
 */
using log4net;
using System;
using System.IO;
using System.Xml;
using System.Collections.Generic;

namespace TORMEVEL.Integrations.Scanner.ScannerLibrary.Zebra
{
    public class XmlReader
    {
        private const string TAG_PNP = "pnp";
        private static readonly ILog Log = LogManager.GetLogger(typeof(XmlReader));

        /*------------------------------------------
         * XmlReader
         * -----------------------------------------*/
        private byte[] ExtractByteArray(string rawString)
        {
            List<byte> byteArray = new List<byte>();
            
            // Each space-separated token is parsed as base 16, so "41 42 0x43" becomes {0x41,
            // 0x42, 0x43}.
            string[] strings = rawString.Split(' ');
            foreach (var t in strings)
            {
                byteArray.Add(HexToByte(t));
            }

            return byteArray.ToArray();
        }

        private byte HexToByte(String hex)
        {
            // Keeps element 0 of the Int32's bytes, which on little-endian machines is the low
            // byte, so "1FF" yields 0xFF.
            return BitConverter.GetBytes(Convert.ToInt32(hex, 16))[0];
        }

        public  string ReadXmlString_GetCode(string strXml, CodeDecoder codeDecoder)
        {
            XmlTextReader reader = new XmlTextReader(new StringReader(strXml));
            // With the resolver cleared, the reader does not fetch external DTDs or entities while
            // parsing.
            reader.XmlResolver = null;
            reader.WhitespaceHandling = System.Xml.WhitespaceHandling.Significant;
            // These defaults reach the decoder when an element is absent: type 0 and an empty
            // label.
            int datalabelType = 0;
            byte[] label = new byte[] { };
            byte[] data = new byte[] { };
            while (reader.Read())
            {
                switch (reader.NodeType)
                {
                    case XmlNodeType.Element:
                        switch (reader.Name)
                        {
                            case "datatype":
                                // Steps from the start tag to its text child so Value holds the
                                // element content; a repeated element overwrites the earlier
                                // value.
                                reader.Read();
                                datalabelType = Int32.Parse(reader.Value);
                                break;
                            case "datalabel":
                                reader.Read();
                                label = ExtractByteArray(reader.Value);
                                break;
                            case "rawdata":
                                reader.Read();
                                data = ExtractByteArray(reader.Value);
                                break;
                            default:
                                break;
                        }
                        break;
                    case XmlNodeType.EndElement:
                        break;
                    default:
                        break;
                }
            }

            if (reader != null) 
                reader.Close();

            // The decoder's result for the data type and label is the method's return value.
            return codeDecoder.Decode(datalabelType, label);
        }

        /// <summary>
        /// Builds the scanner array from a list document; status receives the document's status
        /// text.
        /// </summary>
        public void ReadXmlString_AttachDetachMulti( string strXml, out ZScanner[] arScanr, out string sStatus)
        {
            string sCurNodeName;
            int iZScanner = 0;
            int dwScanners = 0;
            bool blectrDevice = false;

            // Eight slots: iZScanner counts scanners added so far and is the next free slot, and
            // dwScanners indexes the scanner whose child elements are being read.
            arScanr = new ZScanner[8];
            for (int k = 0; k < 5; k++)
            {
                arScanr.SetValue(null, k);
            }

                // Both out parameters are assigned before the empty-input return, which leaves an
                // all-null array and an empty status.
                sStatus = "";

            if (string.IsNullOrEmpty(strXml))
                return;

            try
            {
                XmlTextReader reader = new XmlTextReader(new StringReader(strXml));
                reader.XmlResolver = null;
                reader.WhitespaceHandling = WhitespaceHandling.Significant;
                sCurNodeName = "";
                string value = "";

                while (reader.Read())
                {
                    switch (reader.NodeType)
                    {
                        case XmlNodeType.Element:
                            sCurNodeName = reader.Name;
                            // GetAttribute returns null when there is no type attribute, so only
                            // elements carrying one of the listed interface types start a scanner.
                            string type = reader.GetAttribute("type");
                            if (reader.HasAttributes)
                            {
                                if ( "SNAPI" == type || "SSI" == type || "USBIBMHID" == type || "USBOPOS" == type ||
                                           "USBIBMTT" == type || "USBIBMSCALE" == type || "SSI_BT" == type || "UVC_CAMERA" == type || "USBHIDKB" == type)
                                {
                                    dwScanners = iZScanner;     //assign current id others remains same so that correct id can be removed if there is a detach
                                    // For two typed entries the first fills slot 0 and the second
                                    // slot 1; child elements keep writing to that slot until the
                                    // next typed element appears.
                                    arScanr.SetValue(new ZScanner(), dwScanners);
                                    iZScanner++;
                                    arScanr[dwScanners].SCANNERTYPE = type;
                                    }
                            }
                            // The first scannerID element of an existing scanner turns on text
                            // capture; the flag is never cleared, so scanners parsed afterwards
                            // are captured from their first text node.
                            if ((arScanr[dwScanners] != null) && ("scannerID" == sCurNodeName))
                            {
                                blectrDevice = true;
                            }
                            break;
                        case XmlNodeType.Text:
                            // Text is stored only while the current slot holds a scanner, so text
                            // after a removal is ignored until the next typed element.
                            if ((blectrDevice) && (arScanr[dwScanners] != null))
                            {
                                value = reader.Value;
                                switch (sCurNodeName)
                                {
                                    case "scannerID":
                                        arScanr[dwScanners].SCANNERID = value;
                                        break;
                                    case "serialnumber":
                                        arScanr[dwScanners].SERIALNO = value;
                                        break;
                                    case "modelnumber":
                                        arScanr[dwScanners].MODELNO = value;
                                        break;
                                    case "GUID":
                                        arScanr[dwScanners].GUID = value;
                                        break;
                                    case "type":
                                        arScanr[dwScanners].SCANNERTYPE = value;
                                        break;
                                    case "firmware":
                                        arScanr[dwScanners].SCANNERFIRMWARE = value;
                                        break;
                                    case "DoM":
                                        arScanr[dwScanners].SCANNERMNFDATE = value;
                                        break;
                                    case "status":
                                        // Status goes to the out parameter, not to a scanner, and
                                        // the last one read wins.
                                        sStatus = value;
                                        break;
                                    case TAG_PNP:
                                        //setting this value to zero for mulltidrop support(device removed)
                                        if ("0" == value)
                                        {
                                            arScanr[dwScanners] = null;
                                            // When the removed scanner was the last one added, the
                                            // decrement lets the next typed element reuse its
                                            // slot; for example, a detach in slot 1 makes the next
                                            // scanner land in slot 1 again.
                                            iZScanner--;
                                        }
                                        break;
                                    default:
                                        break;
                                }
                            }
                            break;
                    }
                }
            }
            catch(System.Exception ex)
            {
                // Any parse error, including a ninth scanner running past the eight slots, stops
                // parsing, and the slots filled so far stay in arScanr.
                Log.Debug(ex);
            }
        }

        /// <summary>
        /// Returns the text content of the first value element, or an empty string if reading
        /// throws.
        /// </summary>
        public string GetAttribXMLValue(string outXml)
        {
            string value = string.Empty;

            try
            {
                System.Xml.XmlTextReader reader = new XmlTextReader(new StringReader(outXml));
                reader.XmlResolver = null;
                reader.Read();
                // ReadToFollowing skips ahead to the first value start tag anywhere after the
                // first node, and ReadString then returns its text.
                reader.ReadToFollowing("value");
                value = reader.ReadString();
                
            }catch(Exception)
            {
                
            }

            return value;         
        }
    }
}
