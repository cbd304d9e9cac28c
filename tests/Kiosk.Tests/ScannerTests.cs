/*
 * Checks that ScannerInitiator.Initiate picks a scanner driver type from the settings name,
 * matching the name case-sensitively and returning null for a name it does not recognize.
 */
using System;
using TORMEVEL.Contracts;
using TORMEVEL.Integrations.Scanner;
using TORMEVEL.Integrations.Scanner.Scanners;
using Xunit;

namespace Kiosk.Tests
{
    /// <summary>
    /// xUnit runs tests in one collection one after another, so this test never runs alongside
    /// other tests in this collection.
    /// </summary>
    [Collection("Serial devices")]
    public class ScannerTests
    {
        [Fact]
        public void Initiate_PicksTheDriverByExactName_AndReturnsNullForAnUnknownOne()
        {
            // No port by these names: each driver fails to open it, which Initiate logs and swallows.
            Assert.IsType<GryphonScanner>(ScannerInitiator.Initiate(new ScannerSettings { Name = "Gryphon", Port = "/dev/ttyUSB78" }));
            Assert.IsType<OpticonScanner>(ScannerInitiator.Initiate(new ScannerSettings { Name = "Opticon", Port = "/dev/ttyUSB78" }));
            Assert.IsType<DSM0400>(ScannerInitiator.Initiate(new ScannerSettings { Name = "DSM0400", Port = "/dev/ttyUSB78" }));
            // An empty port still yields a ZebraScanner.
            Assert.IsType<ZebraScanner>(ScannerInitiator.Initiate(new ScannerSettings { Name = "Zebra", Port = "" }));
            // Lower-case "zebra" gives null where "Zebra" matched, which shows the match is
            // case-sensitive.
            Assert.Null(ScannerInitiator.Initiate(new ScannerSettings { Name = "zebra", Port = "/dev/ttyUSB78" }));
        }
    }
}
