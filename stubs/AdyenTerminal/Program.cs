// Stand-in for an Adyen payment terminal (local endpoint) and the Adyen cloud terminal API: starts
// AdyenTerminalServer. Usage: mono AdyenTerminal.exe [port] [decline] (default port 8443). With "decline" every
// payment is refused. Stop it with kill (or Ctrl+C).
using System;
using System.Threading;

namespace AdyenTerminal
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var port = args.Length > 0 ? int.Parse(args[0]) : 8443;
            var terminal = new AdyenTerminalServer(port, args.Length > 1 && args[1] == "decline");
            Console.WriteLine($"Adyen terminal stand-in on http://127.0.0.1:{terminal.Port}/ (TerminalLocalEndpoint or AdyenCloudEndpoint)");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
