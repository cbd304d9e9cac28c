// Stands in for the ChipDNA ClientLib's CardHash: parses the CARD_HASH_COLLECTION XML the ChipDNA Server sends,
//   <CardHashCollection><CardHash Type="SHA256" Value="9F86D0..."/></CardHashCollection>
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Zaltavex.ChipDna
{
    public class CardHash
    {
        public string Type { get; private set; }
        public string Value { get; private set; }

        public static List<CardHash> ParseCardHashFromXml(string xml) =>
            XElement.Parse(xml).Elements("CardHash")
                .Select(e => new CardHash { Type = (string)e.Attribute("Type"), Value = (string)e.Attribute("Value") })
                .ToList();

        public override string ToString() => $"[{Type}: {Value}]";
    }
}
