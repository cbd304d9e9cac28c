// Stands in for a Moneris ECR payment terminal on TCP (see Terminal.cs).
// Usage: mono MonerisTerminal.exe [port] [--receipt-first] [--segmented]   (listens on 127.0.0.1, port 8000 by default)
using System;
using System.Linq;
using System.Threading;

namespace MonerisTerminal
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string port = args.FirstOrDefault(a => !a.StartsWith("--"));
            var terminal = new Terminal(port != null ? int.Parse(port) : 8000, args.Contains("--receipt-first"), args.Contains("--segmented"));
            terminal.Start();
            Console.WriteLine($"Moneris terminal stand-in listening on 127.0.0.1:{terminal.Port}");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
