using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace TORMEVEL.PrintingHandlers.PrinterControlCodeTransformers
{
    /// <summary>
    /// Turns the text a printing template produced into the RAW bytes of a receipt printer: the text in the printer's
    /// encoding, and the template's markers [Paper-cut:full] and [Paper-cut:partial] as the cut commands of the printer
    /// family named by the printer's PrinterControlCode. Star printers ("Star" in the code) take Star line mode; the
    /// others (SNBC, Epson, SANEI, Custom, or no code) take ESC/POS. Each receipt starts by initialising the printer.
    /// </summary>
    public static class PrinterControlCodeTransformer
    {
        private class PrinterFamily
        {
            public byte[] Initialize;
            public byte[] FullCut;
            public byte[] PartialCut;
        }

        // ESC @ initialises; GS V 65|66 0 feeds the paper to the cutter and cuts it fully or partially.
        private static readonly PrinterFamily EscPos = new PrinterFamily
        {
            Initialize = new byte[] { 0x1B, 0x40 },
            FullCut = new byte[] { 0x1D, 0x56, 65, 0 },
            PartialCut = new byte[] { 0x1D, 0x56, 66, 0 }
        };

        // ESC @ initialises; ESC d 2|3 feeds the paper to the cutter and cuts it fully or partially.
        private static readonly PrinterFamily StarLineMode = new PrinterFamily
        {
            Initialize = new byte[] { 0x1B, 0x40 },
            FullCut = new byte[] { 0x1B, 0x64, 2 },
            PartialCut = new byte[] { 0x1B, 0x64, 3 }
        };

        private static readonly Regex PaperCut = new Regex(@"\[Paper-cut:(full|partial)\]", RegexOptions.IgnoreCase);

        public static byte[] Transform(string printerControlCode, string source, Encoding encoding)
        {
            var family = (printerControlCode ?? "").IndexOf("Star", StringComparison.OrdinalIgnoreCase) >= 0 ? StarLineMode : EscPos;
            var bytes = new List<byte>(family.Initialize);
            var textStart = 0;
            foreach (Match cut in PaperCut.Matches(source))
            {
                bytes.AddRange(encoding.GetBytes(source.Substring(textStart, cut.Index - textStart)));
                bytes.AddRange(cut.Groups[1].Value.Equals("full", StringComparison.OrdinalIgnoreCase) ? family.FullCut : family.PartialCut);
                textStart = cut.Index + cut.Length;
            }
            bytes.AddRange(encoding.GetBytes(source.Substring(textStart)));
            return bytes.ToArray();
        }
    }
}
