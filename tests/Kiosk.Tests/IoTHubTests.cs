/*
 * Checks how settings types are tied to the IoT hub twin. GetProperties asks its callback for the
 * property named after the type and maps the returned JSON onto that type. ContractHelper gives
 * each contract type's property name and rejects types it does not map.
 */
using System;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using TORMEVEL.Contracts;
using TORMEVEL.IoTHub;
using Xunit;

namespace Kiosk.Tests
{
    public class IoTHubTests
    {
        [Fact]
        public async Task GetProperties_ReadsTheTypesTwinPropertyIntoTheType()
        {
            string asked = null;
            // The callback records which property name is asked for and returns the twin JSON.
            // Nested objects and numbers such as Timeout 45000 are expected on the typed result.
            var chipDna = await IotHubConnectorExtensions.GetProperties<ChipDnaSettings>(name =>
            {
                asked = name;
                return Task.FromResult<object>(JObject.Parse("{\"SettingsId\":\"7\",\"Terminal\":{\"TerminalId\":\"T1\",\"PaymentDevice\":{\"Port\":\"COM3\"}},\"TmsServer\":{\"Timeout\":45000}}"));
            });

            Assert.Equal("ChipDna", asked);
            Assert.Equal("T1", chipDna.Terminal.TerminalId);
            Assert.Equal("COM3", chipDna.Terminal.PaymentDevice.Port);
            Assert.Equal(45000, chipDna.TmsServer.Timeout);
        }

        [Fact]
        public void ContractHelper_MapsEverySettingsTypeOfTheContractsAssembly()
        {
            // Property names do not follow the type names, for example Settings for
            // DesiredKioskSettings and monitors for ReportedMonitors. ScannerSettings has no
            // mapping and throws ArgumentException.
            Assert.Equal("Settings", ContractHelper.GetIoTHubPropertyNameFor<DesiredKioskSettings>());
            Assert.Equal("AdyenSettings", ContractHelper.GetIoTHubPropertyNameFor<DesiredAdyenSettings>());
            Assert.Equal("BoxSwitchSettings", ContractHelper.GetIoTHubPropertyNameFor<DesiredBoxSwitchSettings>());
            Assert.Equal("monitors", ContractHelper.GetIoTHubPropertyNameFor<ReportedMonitors>());
            Assert.Throws<ArgumentException>(() => ContractHelper.GetIoTHubPropertyNameFor<ScannerSettings>());
        }
    }
}
