using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using TORMEVEL.Contracts;
using TORMEVEL.Integrations.Scanner;
using TORMEVEL.Integrations.Scanner.Scanners;
using Xunit;

namespace Kiosk.Tests
{
    [Collection("Serial devices")]
    public class ScannerTests
    {
        [Fact]
        public void ZebraScanner_PublishesEachScannedCode()
        {
            // As Program.SetupServices starts the scanner named in DesiredKioskSettings.Scanner.
            var device = SerialDevicesCollection.Device("/dev/ttyUSB73", loopback: false);
            var scanner = ScannerInitiator.Initiate(new ScannerSettings { Name = "Zebra", Port = device.PortName });
            SerialDevicesCollection.KeptOpen.Add(scanner);
            File.Delete(device.PortName);
            var codes = new BlockingCollection<string>();
            using (scanner.WhenReadEventOccurred.Subscribe(codes.Add))
            {
                device.Send(Encoding.ASCII.GetBytes("7350053850019\r"));
                device.Send(Encoding.ASCII.GetBytes("ABC-1\r"));

                Assert.True(codes.TryTake(out var first, 5000));
                Assert.Equal("7350053850019", first);
                Assert.True(codes.TryTake(out var second, 5000));
                Assert.Equal("ABC-1", second);
            }
        }

        [Fact]
        public void Initiate_PicksTheDriverByExactName_AndReturnsNullForAnUnknownOne()
        {
            // No port by these names: each driver fails to open it, which Initiate logs and swallows.
            Assert.IsType<GryphonScanner>(ScannerInitiator.Initiate(new ScannerSettings { Name = "Gryphon", Port = "/dev/ttyUSB78" }));
            Assert.IsType<OpticonScanner>(ScannerInitiator.Initiate(new ScannerSettings { Name = "Opticon", Port = "/dev/ttyUSB78" }));
            Assert.IsType<DSM0400>(ScannerInitiator.Initiate(new ScannerSettings { Name = "DSM0400", Port = "/dev/ttyUSB78" }));
            Assert.IsType<ZebraScanner>(ScannerInitiator.Initiate(new ScannerSettings { Name = "Zebra", Port = "" }));
            Assert.Null(ScannerInitiator.Initiate(new ScannerSettings { Name = "zebra", Port = "/dev/ttyUSB78" }));
        }
    }
}
