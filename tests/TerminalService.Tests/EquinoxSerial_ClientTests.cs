using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using EquinoxSerialTerminal;
using Xunit;

namespace TerminalService.Tests
{
    /// <summary>
    /// The Equinox serial family (EquinoxSerial_Client and its COM port reader), through the till server, against the
    /// Equinox serial terminal stand-in on a socat pty pair (needs socat, root for the port name under /dev, and
    /// stubs/SerialDevice/ptyshim.so preloaded as .ci/run does).
    /// </summary>
    [Collection("Terminal service")]
    public class EquinoxSerial_ClientTests
    {
        /// <summary>A serial line: a socat pty pair, one end linked under the port name, the terminal on the other.</summary>
        private sealed class Line : IDisposable
        {
            private readonly Process socat;
            private readonly string terminalEnd = Path.Combine(Path.GetTempPath(), "equinox-" + Guid.NewGuid().ToString("N"));
            public readonly string PortName;
            public readonly Terminal Terminal;

            /// <param name="portName">Where the service's end is linked; by default a name no port scan lists.</param>
            public Line(string portName = null)
            {
                PortName = portName ?? terminalEnd + "-port";
                socat = Process.Start(new ProcessStartInfo("socat", $"pty,rawer,link={PortName} pty,rawer,link={terminalEnd}") { UseShellExecute = false });
                for (int i = 0; i < 50 && !(File.Exists(PortName) && File.Exists(terminalEnd)); i++)
                    Thread.Sleep(100);
                Terminal = new Terminal(terminalEnd);
                Terminal.Start();
            }

            public void Dispose()
            {
                socat.Kill();
                socat.WaitForExit();
                File.Delete(PortName);
                File.Delete(terminalEnd);
                Terminal.Dispose();
            }
        }

        private static void OpenCOM(TillClient till, Line line)
        {
            if (line != null)
                till.SetConfig("config.xml", "/CTIS/EquinoxSerial/COMPort", line.PortName);
            Assert.Equal("4000", (string)till.Send("{'Type':'Admin','POSModel':'EquinoxSerial','Command':'OpenCOM'}")["Result"]);
        }

        /// <summary>Closes the port, past any terminal message still on its way.</summary>
        private static void CloseCOM(TillClient till)
        {
            var reply = till.Send("{'Type':'Admin','POSModel':'EquinoxSerial','Command':'CloseCOM'}");
            while ((string)reply["Command"] != "CloseCOM")
                reply = till.Next();
            Assert.Equal("4000", (string)reply["Result"]);
        }

        [Fact]
        public void A_sale_is_sent_on_the_opened_port_and_the_terminal_reply_reaches_the_till()
        {
            using (var till = new TillClient())
            using (var line = new Line())
            {
                OpenCOM(till, line);
                try
                {
                    Assert.Equal("4006", (string)till.Send("{'Type':'Admin','POSModel':'EquinoxSerial','Command':'IsCOMReading'}")["Result"]);
                    // The service's own reply, then the terminal's (which a slow log may let come first).
                    var messages = new[] { till.Send("{'Type':'Transaction','POSModel':'EquinoxSerial','Command':'sale','Indicator':'C','CustomParam':{'till':'T1'},"
                        + "'Parameters':{'amount':'6000','invoice':'42'}}"), till.Next() };
                    Assert.Contains(messages, m => (string)m["Detail"] == "TLV transaction message Sent!");
                    var reply = messages.Single(m => (string)m["Detail"] == "Transaction completed");
                    Assert.Equal("2000", (string)reply["Result"]);
                    Assert.Equal("T1", (string)reply["CustomParam"]["till"]);
                    Assert.Equal("approved", (string)reply["Parameters"]["RespDescription"]);
                    Assert.Equal("6000", (string)reply["Parameters"]["amount"]);
                    Assert.Equal("42", (string)reply["Parameters"]["invoice"]);
                    Assert.NotNull((string)reply["Parameters"]["authorizationCode"]);
                    // The signature's raw bytes reach the till in base64, as config.xml's SignatureCaptureData says.
                    Assert.Equal(Convert.ToBase64String(Terminal.Signature), (string)reply["Parameters"]["signatureCaptureData"]);

                    Assert.Equal("4004", (string)till.Send("{'Type':'Admin','POSModel':'EquinoxSerial','Command':'StopCOMPortListen'}")["Result"]);
                    Assert.Equal("4007", (string)till.Send("{'Type':'Admin','POSModel':'EquinoxSerial','Command':'IsCOMReading'}")["Result"]);
                    Assert.Equal("4004", (string)till.Send("{'Type':'Admin','POSModel':'EquinoxSerial','Command':'COMPortListen'}")["Result"]);
                }
                finally
                {
                    CloseCOM(till);
                }
                Assert.Equal("4003", (string)till.Send("{'Type':'Admin','POSModel':'EquinoxSerial','Command':'IsCOMOpened'}")["Result"]);
            }
        }

        [Fact]
        public void PortScan_finds_the_port_whose_terminal_refuses_the_probe_and_saves_it()
        {
            // A name SerialPort.GetPortNames lists.
            using (var till = new TillClient())
            using (var line = new Line("/dev/ttyACM" + Guid.NewGuid().ToString("N").Substring(0, 8)))
            {
                var scan = till.Send("{'Type':'Admin','POSModel':'EquinoxSerial','Command':'PortScan'}");
                Assert.Equal("3000", (string)scan["Result"]);
                // The port saved in config.xml reaches the terminal (a stale link to the same pty would do too).
                OpenCOM(till, null);
                try
                {
                    Assert.NotNull(line.Terminal.CommTest());
                }
                finally
                {
                    CloseCOM(till);
                }
            }
        }

        [Fact]
        public void The_reader_reports_a_NAK_as_2001_and_answers_the_terminal_commTest_itself()
        {
            using (var till = new TillClient())
            using (var line = new Line())
            {
                OpenCOM(till, line);
                try
                {
                    // A sale without an amount: the terminal refuses it, and its NAK may overtake the service's own reply.
                    var replies = new[] { till.Send("{'Type':'Transaction','POSModel':'EquinoxSerial','Command':'sale','Parameters':{'invoice':'42'}}"), till.Next() }
                        .Select(r => r["Result"] + " " + r["Detail"]).ToList();
                    Assert.Contains("2000 TLV transaction message Sent!", replies);
                    Assert.Contains("2001 Get NACK message, transaction failed!", replies);

                    var answer = line.Terminal.CommTest();
                    Assert.Equal("0", answer["OS"]);
                    Assert.Equal("    SFA_2.0.226", answer["J4"]);
                }
                finally
                {
                    CloseCOM(till);
                }
            }
        }
    }
}
