// Stands in for the ChipDNA ClientLib's MerchantData: parses the MERCHANT_DATA XML of a GetMerchantData response,
//   <MerchantData><Merchant MerchantId=".." MerchantName=".." CurrencyCode="GBP" CountryCode="GB"/></MerchantData>
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Zaltavex.ChipDna
{
    public class MerchantData
    {
        public List<Merchant> Merchants { get; } = new List<Merchant>();

        public static MerchantData ParseFromResponse(Response response)
        {
            var merchantData = new MerchantData();
            if (response.GetValue(ParameterKeys.MERCHANT_DATA, out string xml) && !string.IsNullOrEmpty(xml))
                merchantData.Merchants.AddRange(XElement.Parse(xml).Elements("Merchant").Select(e => new Merchant
                {
                    MerchantId = (string)e.Attribute("MerchantId"),
                    MerchantName = (string)e.Attribute("MerchantName"),
                    CurrencyCode = (string)e.Attribute("CurrencyCode"),
                    CountryCode = (string)e.Attribute("CountryCode")
                }));
            return merchantData;
        }

        public override string ToString() => "Merchant Data: " + string.Concat(Merchants);

        public class Merchant
        {
            public string MerchantId { get; internal set; }
            public string MerchantName { get; internal set; }
            public string CurrencyCode { get; internal set; }
            public string CountryCode { get; internal set; }

            public override string ToString() => $"[MerchantId, {MerchantId}][MerchantName, {MerchantName}][CurrencyCode, {CurrencyCode}][CountryCode, {CountryCode}]";
        }
    }
}
