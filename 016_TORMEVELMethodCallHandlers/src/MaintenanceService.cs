/*
 * Registers a "Maintenance" device method that reads the call body as a MaintenanceMessage and
 * pushes it to the GUI connector. If a purchase is running and ForceAction is false, the broadcast
 * is queued to run when that purchase ends. Otherwise it is sent at once. StartListening must be
 * called before cloud callers can invoke the method.
 */
using TORMEVEL.Contracts.Interfaces;
using TORMEVEL.Contracts.Service.Messages;
using TORMEVEL.IoTHub;
using Microsoft.Azure.Devices.Client;
using Newtonsoft.Json;
using System.Text;
using System.Threading.Tasks;

namespace TORMEVEL.MethodCallHandlers
{
    public class MaintenanceService : IMethodCallHandler
    {
        IIoTHubConnector _iotHubConnector;
        IGuiConnector _gui;
        public MaintenanceService(IIoTHubConnector iotHubConnector, IGuiConnector guiConnector)
        {
            _iotHubConnector = iotHubConnector;
            _gui = guiConnector;
        }

        public async Task StartListening()
        {
            // register handler that delegates maintenance message to GUI
            await _iotHubConnector.RegisterDeviceMethodHandler("Maintenance", async payload =>
            {
                var options = JsonConvert.DeserializeObject<MaintenanceMessage>(payload.Body);
                // In the deferred branch, the 200 reply below goes back before the queued
                // broadcast has run.
                if(_gui.PurchaseIsOngoing && options.ForceAction == false)
                {
                    _gui.AddPurchaseHasEndedEvent(async () =>
                    {
                        await _gui.BroadcastAsync(options);
                    }, true);
                }
                else
                {
                    await _gui.BroadcastAsync(options);
                }
                var methodResult = "{\"result\":\"Maintenance message successfully delivered\"}";
                return new MethodResponse(Encoding.UTF8.GetBytes(methodResult), 200);
            });
        }
    }
}
