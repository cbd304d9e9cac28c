/*
 * Registers a "ResetMonitors" device method that awaits Reset on the injected monitor and reports
 * the outcome as JSON text in the response body.
 */
using TORMEVEL.IoTHub;
using TORMEVEL.Monitor;
using log4net;
using Microsoft.Azure.Devices.Client;
using System;
using System.Text;
using System.Threading.Tasks;

namespace TORMEVEL.MethodCallHandlers
{
    public class ResetMonitors : IMethodCallHandler
    {
        IIoTHubConnector _iotHubConnector;
        private static readonly ILog Log = LogManager.GetLogger(typeof(RestartKiosk));
        private IMonitor _renvidexMonitor;

        public ResetMonitors(IIoTHubConnector iotHubConnector, IMonitor renvidexMonitor)
        {
            _iotHubConnector = iotHubConnector;
            _renvidexMonitor = renvidexMonitor;
        }

        public async Task StartListening()
        {
            await _iotHubConnector.RegisterDeviceMethodHandler("ResetMonitors", async _ =>
            {
                var methodResult = "{\"result\":\"RenvidexMonitors reset.\"}";
                // The success text is set first and replaced only if Reset throws. The exception
                // message then goes into the body, but the status stays 200, so callers must read
                // the result text to detect a failure.
                try
                {
                    await _renvidexMonitor.Reset();
                }
                catch (Exception exception)
                {
                    methodResult = $"{{\"result\":\"RenvidexMonitors could not be reset. Exception: {exception.Message}\"}}";
                }
                

                return new MethodResponse(Encoding.UTF8.GetBytes(methodResult), 200);

            });
            Log.Debug("ResetMonitors methodcall listening");
        }
    }
}
