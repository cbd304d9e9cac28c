/*
 * Builds a scanner from settings by matching Name exactly against four device names, then
 * initializes it. Any exception is logged and swallowed, not rethrown. The caller gets null when
 * no name matches or when Name is null. When initialization throws partway, the caller still gets
 * the created, half-initialized instance.
 */
using TORMEVEL.Contracts;
using TORMEVEL.Integrations.Scanner.Scanners;
using TORMEVEL.Integrations.Scanner.Interfaces;
using Microsoft.Extensions.Logging;
using System;

namespace TORMEVEL.Integrations.Scanner
{
    public class ScannerInitiator
    {
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(ScannerInitiator));
        public static IScanner Initiate(ScannerSettings scannerSettings)
        {

            Log.Debug($"Finding device \"{scannerSettings.Name}\"");
            IScanner newScanner = null;
            Log.Debug($"Initiating scanner \"{scannerSettings.Name}\" ... ");

            try
            {


                if (scannerSettings.Name.Equals("Gryphon"))
                {
                    newScanner = new GryphonScanner();
                }

                if (scannerSettings.Name.Equals("Opticon"))
                {
                    newScanner = new OpticonScanner();
                }
                
                if (scannerSettings.Name.Equals("Zebra"))
                {
                    newScanner = new ZebraScanner();
                }

                if (scannerSettings.Name.Equals("DSM0400"))
                {
                    newScanner = new DSM0400();
                }

                // With an unmatched name newScanner is still null here, so this call throws and
                // the catch below logs it.
                newScanner.InitializeDevice(scannerSettings);

            }
            catch (Exception e)
            {
                Log.Error($"Failed initiating device \"{scannerSettings.Name}\"", e);
            }


            return newScanner;
        }
    }
}
