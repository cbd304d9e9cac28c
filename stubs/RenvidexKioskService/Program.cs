// Stand-in for the RENVIDEX kiosk web service: starts KioskWebService. Usage:
//   mono RenvidexKioskService.exe [--port 8733] [--out receipts] [--decline <ErrorCondition>] [--fail-reversal] [--fail-printing]
// --decline answers every payment with that ErrorCondition (Refusal, Cancel, Timeout, ...). Stop it with kill (or Ctrl+C).
using System;
using System.Threading;

namespace RenvidexKioskService
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string Option(string name, string otherwise) => Array.IndexOf(args, name) is int i && i >= 0 && i + 1 < args.Length ? args[i + 1] : otherwise;
            var service = new KioskWebService(int.Parse(Option("--port", "8733")), Option("--out", "receipts"))
            {
                Decline = Option("--decline", null),
                FailReversal = Array.IndexOf(args, "--fail-reversal") >= 0,
                FailPrinting = Array.IndexOf(args, "--fail-printing") >= 0
            };
            Console.WriteLine($"RENVIDEX kiosk web service stand-in on http://127.0.0.1:{service.Port}/KioskWebService/; receipts in {service.OutputDirectory}");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
