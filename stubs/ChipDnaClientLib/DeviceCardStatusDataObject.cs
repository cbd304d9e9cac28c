// Stands in for the ChipDNA ClientLib's DeviceCardStatusDataObject: parses the CARD_STATUS XML of a GetCardStatus response,
//   <CardStatus><PaymentDevice PaymentDeviceId="PED-1" PaymentDeviceModel=".." CardInsertionStatus="NotInserted"/></CardStatus>
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Zaltavex.ChipDna
{
    public class DeviceCardStatusDataObject
    {
        public DeviceCardStatusDataObject(Response response)
        {
            DeviceCardStatusList = response.GetValue(ParameterKeys.CARD_STATUS, out string xml) && !string.IsNullOrEmpty(xml)
                ? XElement.Parse(xml).Elements("PaymentDevice").Select(e => new DeviceCardStatus
                {
                    PaymentDeviceId = (string)e.Attribute("PaymentDeviceId"),
                    PaymentDeviceModel = (string)e.Attribute("PaymentDeviceModel"),
                    CardInsertionStatus = (string)e.Attribute("CardInsertionStatus")
                }).ToList()
                : new List<DeviceCardStatus>();
        }

        public List<DeviceCardStatus> DeviceCardStatusList { get; }

        public override string ToString() => "Card Status: " + string.Concat(DeviceCardStatusList);
    }

    public class DeviceCardStatus
    {
        public string PaymentDeviceId { get; internal set; }
        public string PaymentDeviceModel { get; internal set; }
        public string CardInsertionStatus { get; internal set; }

        public override string ToString() => $"[PaymentDeviceId, {PaymentDeviceId}][PaymentDeviceModel, {PaymentDeviceModel}][CardInsertionStatus, {CardInsertionStatus}]";
    }
}
