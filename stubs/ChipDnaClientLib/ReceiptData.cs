// Stands in for the ChipDNA ClientLib's ReceiptData: parses the RECEIPT_DATA XML the ChipDNA Server sends,
//   <ReceiptData><ReceiptEntry Id="Amount" Type="Amount" Label="TOTAL" Priority="9">GBP 2.50</ReceiptEntry>...</ReceiptData>
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Zaltavex.ChipDna
{
    public class ReceiptData
    {
        public List<ReceiptEntry> ReceiptEntries { get; } = new List<ReceiptEntry>();

        public static ReceiptData GetReceiptDataFromXml(string xml)
        {
            var receiptData = new ReceiptData();
            receiptData.ReceiptEntries.AddRange(XElement.Parse(xml).Elements("ReceiptEntry").Select(e => new ReceiptEntry
            {
                ReceiptEntryId = (string)e.Attribute("Id"),
                ReceiptItemType = (string)e.Attribute("Type"),
                Label = (string)e.Attribute("Label"),
                Priority = (int?)e.Attribute("Priority") ?? 0,
                Value = e.Value
            }));
            return receiptData;
        }

        public class ReceiptEntry
        {
            public string ReceiptEntryId { get; set; }
            public string ReceiptItemType { get; set; }
            public string Label { get; set; }
            public string Value { get; set; }
            public int Priority { get; set; }
        }
    }
}
