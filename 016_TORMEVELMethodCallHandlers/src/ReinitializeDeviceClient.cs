/*
 * Registers a "ReinitializeDeviceClient" device method. The handler ignores its payload, calls
 * Reinitialize on the same IoT Hub connector that delivered the call, and replies 200 with a fixed
 * confirmation.
 */
using TORMEVEL.IoTHub;
using log4net;
using Microsoft.Azure.Devices.Client;
using System.Text;
using System.Threading.Tasks;

namespace TORMEVEL.MethodCallHandlers
{
    public class ReinitializeDeviceClient : IMethodCallHandler
    {
        IIoTHubConnector iotHubConnector;
        
        private static readonly ILog Log = LogManager.GetLogger(typeof(ReinitializeDeviceClient));

        public ReinitializeDeviceClient(IIoTHubConnector iotHubConnector)
        {
            this.iotHubConnector = iotHubConnector;
        }

        public async Task StartListening()
        {
            await iotHubConnector.RegisterDeviceMethodHandler("ReinitializeDeviceClient", _ =>
            {
                // Reinitialize is called synchronously inside the handler, before the reply is
                // built. The reply then travels back through the connector that was just
                // reinitialized.
                iotHubConnector.Reinitialize();
                var methodResult = "{\"result\":\"IoTHubConnector reinitialized\"}";
                return Task.FromResult(new MethodResponse(Encoding.UTF8.GetBytes(methodResult), 200));
            });
            Log.Debug("ReinitializeDeviceClient methodcall listening");
        }
    }
}
