/*
 * Registers an IoT Hub device method named "RestartKiosk" that reboots the machine through
 * shutdown.exe. The callback parses a MaintenanceMessage, starts the restart on a background task
 * and replies at once with a JSON status. When the GUI reports a purchase in progress and
 * ForceAction is not set, the reboot waits for the GUI's purchase-ended event; otherwise it
 * follows a fixed delay.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Azure.Devices.Client;
using Newtonsoft.Json;
using log4net;
using TORMEVEL.Contracts.Interfaces;
using TORMEVEL.Contracts.Service.Messages;
using TORMEVEL.IoTHub;
using System.Diagnostics;

namespace TORMEVEL.MethodCallHandlers
{
    public class RestartKiosk : IMethodCallHandler
    {
        private readonly IGuiConnector _gui;
        private IIoTHubConnector _iotHubConnector;
        private static readonly ILog Log = LogManager.GetLogger(typeof(RestartKiosk));
        public RestartKiosk(IIoTHubConnector iotHubConnector, IGuiConnector gui)
        {
            _gui = gui;
            _iotHubConnector = iotHubConnector;
        }

        public async Task StartListening()
        {
            await _iotHubConnector.RegisterDeviceMethodHandler("RestartKiosk", payload =>
            {
                MaintenanceMessage options = JsonConvert.DeserializeObject<MaintenanceMessage>(payload.Body);

                // Used both for the wait and in the reply, e.g. "Kiosk restarting in 10 seconds."
                var delaySeconds = 10;
                // Not awaited, so the 200 response goes back before the delay or reboot happens.
                Task.Run(async () =>
                {

                    if (_gui.PurchaseIsOngoing && !options.ForceAction)
                    {
                        _gui.AddPurchaseHasEndedEvent(async () =>
                        {
                            Process.Start("shutdown.exe", "-r -t 0");
                        }, true);
                    }
                    else
                    {
                        await Task.Delay(TimeSpan.FromSeconds(delaySeconds));
                        Process.Start("shutdown.exe", "-r -t 0");
                    }
                });

                
                // The reply text is picked from PurchaseIsOngoing alone.
                var result = _gui.PurchaseIsOngoing 
                    ? "{\"result\":\"Kiosk restarting after current purchase is completed.\"}" 
                    : $"{{\"result\":\"Kiosk restarting in {delaySeconds} seconds.\"}}";


                return Task.FromResult(new MethodResponse(System.Text.Encoding.UTF8.GetBytes(result), 200));
            });

            Log.Debug("Restart kiosk methodcall listening");
        }
    }
}
