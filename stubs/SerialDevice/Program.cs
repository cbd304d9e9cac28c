// Stand-in serial device, run from a terminal: mono SerialDevice.exe /dev/ttyUSB7 [loopback]
// Each line typed is sent to the port with a CR after it (a scanned code); "loopback on"/"loopback off" closes or
// opens the box switch's loop; end of input stops it.
using System;
using System.Text;

namespace SerialDevice
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            using (var device = new PtySerialDevice(args[0]) { Loopback = args.Length > 1 && args[1] == "loopback" })
            {
                Console.WriteLine($"Serial device on {device.PortName}, loopback {(device.Loopback ? "on" : "off")}");
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    if (line == "loopback on" || line == "loopback off") device.Loopback = line == "loopback on";
                    else device.Send(Encoding.ASCII.GetBytes(line + "\r"));
                }
            }
        }
    }
}
