// Stand-in for the Azure IoT hub: starts IoTHubServer.
// Usage: mono IoTHub.exe [dataDir] [devicePort] [userPort] [uploadContainer] (defaults: ./iothub-data, 5671, 8765,
// uploads). Stop it with kill (or Ctrl+C).
using System;
using System.Threading;

namespace IoTHub
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var dataDirectory = args.Length > 0 ? args[0] : "iothub-data";
            var devicePort = args.Length > 1 ? int.Parse(args[1]) : 5671;
            var userPort = args.Length > 2 ? int.Parse(args[2]) : 8765;
            var hub = new IoTHubServer(dataDirectory, devicePort, userPort, args.Length > 3 ? args[3] : "uploads");
            Console.WriteLine($"IoT hub stand-in: devices connect with HostName=127.0.0.1:{hub.DevicePort}; users on http://127.0.0.1:{hub.UserPort}/devices; data in {dataDirectory}");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
