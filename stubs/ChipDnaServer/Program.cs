// Stands in for the ChipDNA Server program (chipdnaserver.exe) with its payment device.
// Usage: mono ChipDnaServer.exe [port]   (listens on 127.0.0.1, port 1869 by default)
using System;
using System.Threading;

namespace ChipDnaServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var server = new Server(args.Length > 0 ? int.Parse(args[0]) : 1869);
            server.Start();
            Console.WriteLine($"ChipDNA Server stand-in listening on 127.0.0.1:{server.Port}");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
