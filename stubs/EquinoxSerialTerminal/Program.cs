// Stands in for an Equinox payment terminal on a serial line (see Terminal.cs).
// Usage: mono EquinoxSerialTerminal.exe <the terminal's end of the line>   (runs until the line closes)
using System;

namespace EquinoxSerialTerminal
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            using (var terminal = new Terminal(args[0]))
            {
                Console.WriteLine("Equinox serial terminal stand-in on " + args[0]);
                terminal.Serve();
            }
        }
    }
}
