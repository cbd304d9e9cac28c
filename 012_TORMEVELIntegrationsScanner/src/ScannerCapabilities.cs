/*
 * Holds what a scanner supports: trigger and nonstop reading, plus its read timeouts in seconds.
 */
namespace TORMEVEL.Integrations.Scanner
{
    public class ScannerCapabilities
    {
        public bool HasManualTrigger { get; set; }
        public int CurrentReadTimeoutInSeconds { get; set; }
        public int MaxReadTimeoutInSeconds { get; set; }
        public bool HasNonstopRead { get; set; }
    }
}
