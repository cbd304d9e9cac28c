using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using SerialDevice;
using TORMEVEL.Integrations.BoxSwitch;
using Xunit;

namespace Kiosk.Tests
{
    /// <summary>Serial probes wait 200 ms for an answer, so these tests run apart from the others.</summary>
    [CollectionDefinition("Serial devices", DisableParallelization = true)]
    public class SerialDevicesCollection
    {
        /// <summary>
        /// Under Mono a closed port's pending read goes on and takes the bytes of the next port opened on the
        /// same descriptor, so ports and devices opened by tests stay open, only their names are unlinked.
        /// </summary>
        public static readonly List<object> KeptOpen = new List<object>();

        public static PtySerialDevice Device(string portName, bool loopback)
        {
            // Each pending read holds a pool thread; enough of them keep answers within the probes' 200 ms.
            System.Threading.ThreadPool.SetMinThreads(32, 32);
            var device = new PtySerialDevice(portName) { Loopback = loopback };
            KeptOpen.Add(device);
            return device;
        }
    }

    /// <summary>
    /// The box switch client as BoxMonitor builds it, against a stand-in switch on a pseudo-terminal (needs root,
    /// and stubs/SerialDevice/ptyshim.so preloaded as .ci/run does).
    /// </summary>
    [Collection("Serial devices")]
    public class BoxSwitchTests
    {
        private static BoxSwitchClient Keep(BoxSwitchClient client)
        {
            SerialDevicesCollection.KeptOpen.Add(client);
            return client;
        }

        [Fact]
        public void AutodetectedSwitch_ReadsClosedWhileTheLoopEchoes_AndOpenWhenItStops()
        {
            var boxSwitch = SerialDevicesCollection.Device("/dev/ttyUSB71", loopback: true);
            // An excluded port whose name merely begins with the switch's does not hide the switch.
            var client = Keep(new BoxSwitchClient(SerialPort.GetPortNames().Where(p => p != boxSwitch.PortName).Append(boxSwitch.PortName + "0").ToList()));
            File.Delete(boxSwitch.PortName);

            Assert.Equal(boxSwitch.PortName, client.GetComPort());
            Assert.Equal(SwitchState.CLOSED, client.GetSwitchState());
            boxSwitch.Loopback = false;
            Assert.Equal(SwitchState.OPEN, client.GetSwitchState());
            boxSwitch.Loopback = true;
            Assert.Equal(SwitchState.CLOSED, client.GetSwitchState());
        }

        [Fact]
        public void SwitchOnAFixedPort_IsOpenedByTheFirstProbe()
        {
            var boxSwitch = SerialDevicesCollection.Device("/dev/ttyUSB72", loopback: true);
            var client = Keep(new BoxSwitchClient(boxSwitch.PortName));

            Assert.Equal(SwitchState.UNKNOWN, client.GetSwitchState());
            Assert.Equal(SwitchState.CLOSED, client.GetSwitchState());
            File.Delete(boxSwitch.PortName);
        }

        [Fact]
        public void MissingSwitch_Throws_AndAClosedSwitchLocksOnce()
        {
            Assert.Throws<SwitchNotFoundException>(() => new BoxSwitchClient(SerialPort.GetPortNames().ToList()));
            Assert.Throws<SwitchNotFoundException>(() => new BoxSwitchClient("/dev/ttyUSB79"));

            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".lock");
            var lockFile = new LockFileClient(path);
            Assert.True(lockFile.IsUnlocked());
            Assert.True(lockFile.Lock());
            Assert.False(lockFile.Lock());
            Assert.True(lockFile.IsLocked());
            File.Delete(path);
        }
    }
}
