// Stands in for an Equinox payment terminal on its socket link (see Terminal.cs).
// Usage: mono EquinoxSocketTerminal.exe [host] [port]   (connects to 127.0.0.1:55555 by default)
using System;
using System.Threading;

namespace EquinoxSocketTerminal
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var terminal = new Terminal(args.Length > 0 ? args[0] : "127.0.0.1", args.Length > 1 ? int.Parse(args[1]) : 55555);
            terminal.Start();
            Console.WriteLine("Equinox socket terminal stand-in connecting to " + terminal.Host + ":" + terminal.Port);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
