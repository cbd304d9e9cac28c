/*
 * Registers an IoT Hub device method named "SetInstallationStatusToError" that marks the device's
 * reported installation status as an error. The callback reads the current reported
 * ReportedVersionSettings, replaces only its Status text and writes the whole object back.
 */
using System.Threading.Tasks;
using Microsoft.Azure.Devices.Client;
using log4net;
using TORMEVEL.IoTHub;
using TORMEVEL.Contracts;

namespace TORMEVEL.MethodCallHandlers
{
    public class SetInstallationStatusToError : IMethodCallHandler
    {
        private IIoTHubConnector _iotHubConnector;
        private static readonly ILog Log = LogManager.GetLogger(typeof(SetInstallationStatusToError));

        public SetInstallationStatusToError(IIoTHubConnector iotHubConnector)
        {
            _iotHubConnector = iotHubConnector;
        }

        public async Task StartListening()
        {
            await _iotHubConnector.RegisterDeviceMethodHandler("SetInstallationStatusToError", async payload =>
            {
               // Reading first lets the write-back carry the other reported fields unchanged.
               var reportedSettings = await _iotHubConnector.GetReportedProperties<ReportedVersionSettings>();
                reportedSettings.Status = "Error: Installation status manually set to error by method call";
                await _iotHubConnector.SetReportedProperties<ReportedVersionSettings>(reportedSettings);
                // No MethodResponse is built; the callback completes with null.
                return null;
            });
            Log.Debug("SetInstallationStatusToError methodcall listening");
        }
    }
}
