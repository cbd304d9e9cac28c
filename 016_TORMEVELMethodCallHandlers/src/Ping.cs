/*
 * Registers a "Ping" device method that ignores its payload and always answers 200 with
 * {"result":"Pong"}. A cloud caller can use it to check that the device responds to method calls.
 */
using TORMEVEL.IoTHub;
using log4net;
using Microsoft.Azure.Devices.Client;
using System.Text;
using System.Threading.Tasks;

namespace TORMEVEL.MethodCallHandlers
{
    public class Ping : IMethodCallHandler
    {
        IIoTHubConnector _iotHubConnector;
        private static readonly ILog Log = LogManager.GetLogger(typeof(Ping));

        public Ping(IIoTHubConnector iotHubConnector)
        {
            _iotHubConnector = iotHubConnector;
        }

        public async Task StartListening()
        {
            await _iotHubConnector.RegisterDeviceMethodHandler("Ping", _ =>
            {
                var methodResult = "{\"result\":\"Pong\"}";
                return Task.FromResult(new MethodResponse(Encoding.UTF8.GetBytes(methodResult), 200));
            });
            Log.Debug("Ping methodcall handler listening");
        }
    }
}
