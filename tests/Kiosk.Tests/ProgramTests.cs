/*
 * Runs the built TORMEVEL.exe as a separate process through the shared TormevelService fixture. It
 * talks to the service over local HTTP (Call), over websockets (ServiceSocket), through the hub's
 * direct methods, through desired and reported twin properties, and through events, blobs and
 * files in the service folder. All tests in the TORMEVEL collection share one service and one hub.
 * So tests that change desired settings or the config file restore them in finally blocks, and a
 * test that needs a fresh startup stops the service first.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;
using static Kiosk.Tests.TormevelService;

namespace Kiosk.Tests
{
    /// <summary>The kiosk service's jobs, through TORMEVEL.exe run against the IoT hub stand-in.</summary>
    [Collection("TORMEVEL")]
    public class ProgramTests
    {
        private readonly TormevelService _kiosk;

        public ProgramTests(TormevelService kiosk)
        {
            _kiosk = kiosk;
        }

        /// <summary>
        /// Reads Settings.Status from a DesiredKioskSettingsMessage.
        /// </summary>
        private static string Status(JObject desiredKioskSettingsMessage) => (string)desiredKioskSettingsMessage["Settings"]["Status"];

        [Fact]
        public void ServiceStart_TakesTheSettingsFromTheHub_ServesHttps_AndStopsOnSigterm()
        {
            // Stopping first forces a fresh process, so the settings fetch and startup reports are
            // observed from the beginning.
            _kiosk.Stop();
            _kiosk.Start();

            var (status, body) = Call("GET", "/kiosk/settings/desired");
            Assert.Equal(200, status);
            Assert.Equal("1", (string)JObject.Parse(body)["KioskId"]);
            Assert.Equal("Open", (string)_kiosk.Reported("currentStatus")["status"]);
            Assert.Equal("1.0.0.0", (string)_kiosk.Reported("deviceInfo")["tormevelVersion"]);

            // A graceful stop lets the service log its cleanup. After it, Call yields 0 because
            // nothing answers any more.
            _kiosk.Stop(graceful: true);
            Assert.Contains("Cleanup of TORMEVEL Service resources before closing done", _kiosk.Log);
            Assert.Equal(0, Call("GET", "/kiosk/settings/desired").Item1);
        }

        [Fact]
        public void ConsoleStart_FromATerminal_KeysToggleTheKioskState_AndQQuits()
        {
            // The shared service is stopped so this test can run its own copy. It runs under
            // script so the process gets a pseudo-terminal, which the console key handling in this
            // test needs.
            _kiosk.Stop();
            _kiosk.Settings();
            var output = new StringBuilder();
            using (var console = _kiosk.Run("script", "-qfec \"mono TORMEVEL.exe\" /dev/null"))
            {
                // Output arrives on another thread, hence the lock around the builder.
                console.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
                console.BeginOutputReadLine();
                string Output() { lock (output) return output.ToString(); }
                // Waits up to 30 seconds for the prompt, and shows the output so far if it never
                // comes.
                Assert.True(SpinWait.SpinUntil(() => Output().Contains("Press [Q] to quit."), 30000), Output());

                using (var gui = new ServiceSocket("/kiosk"))
                {
                    gui.SendMessage("GetDesiredKioskSettingsMessage");
                    Assert.Equal("Open", Status(gui.Next("DesiredKioskSettingsMessage")));

                    // 't' toggles the kiosk from Open to Closed. The GUI is sent new settings, and
                    // the console prints the terminal state.
                    console.StandardInput.Write("t");
                    console.StandardInput.Flush();
                    Assert.Equal("Closed", Status(gui.Next("DesiredKioskSettingsMessage")));
                    Assert.Contains("TerminalOk:          False", Output());
                }

                // 'q' starts an orderly shutdown, which gets up to 20 seconds to log its cleanup.
                // Kill then ends the script wrapper.
                console.StandardInput.Write("q");
                console.StandardInput.Flush();
                Assert.True(SpinWait.SpinUntil(() => Output().Contains("Cleanup of TORMEVEL Service resources before closing done"), 20000), Output());
                console.Kill();

            }
        }

        [Fact]
        public void PutReportedSettings_MergesTheBodyIntoTheReportedCurrentStatus()
        {
            _kiosk.Start();

            // The body uses single quotes and is accepted. It is merged into currentStatus, so the
            // existing status stays.
            Assert.Equal(200, Call("PUT", "/kiosk/settings/reported", "{'reason':'paper low'}").Item1);

            var current = _kiosk.Reported("currentStatus");
            Assert.Equal("paper low", (string)current["reason"]);
            Assert.Equal("Open", (string)current["status"]);
        }

        [Fact]
        public void GetDesiredSettings_AnswersTheKioskSettingsOfTheHub()
        {
            _kiosk.Start();

            var settings = JObject.Parse(Call("GET", "/kiosk/settings/desired").Item2);

            Assert.Equal("Fake", (string)settings["PinpadName"]);
            Assert.Equal("token-1", (string)settings["FOServicesToken"]);
        }

        [Fact]
        public void DisableAndEnablePrintingAndPayment_SendTheEventOnADemoKioskOnly()
        {
            _kiosk.Start();

            Assert.Equal(200, Call("PUT", "/kiosk/disableprintingandpayment").Item1);
            Assert.Equal(200, Call("PUT", "/kiosk/enableprintingandpayment").Item1);

            var events = _kiosk.Events("ChangePaymentSetting");
            // Only the last two events are checked, since earlier tests may have sent some too.
            Assert.Equal(new[] { false, true }, events.Skip(events.Length - 2).Select(e => (bool)e["body"]["EnableKioskPayment"]));

            try
            {
                // Sent again until it is taken: a change that comes while the service is still starting may be lost.
                Assert.True(SpinWait.SpinUntil(() =>
                {
                    _kiosk.Desired("{'Settings':{'IsDemoKiosk':false}}");
                    return SpinWait.SpinUntil(() => Call("PUT", "/kiosk/enableprintingandpayment").Item1 == 403, 2000);
                }, 10000));
            }
            finally
            {
                // Makes the kiosk a demo kiosk again and waits until the endpoint answers 200, so
                // later tests find the shared service as before.
                _kiosk.Desired("{'Settings':{'IsDemoKiosk':true}}");
                SpinWait.SpinUntil(() => Call("PUT", "/kiosk/enableprintingandpayment").Item1 == 200, 10000);
            }
        }

        [Fact]
        public void PostLog_WritesTheBodyToTheKioskLogger()
        {
            _kiosk.Start();

            // The level comes from the last path segment, so this body is logged at ERROR.
            Assert.Equal(200, Call("POST", "/kiosk/log/error", "gui error 6").Item1);

            Assert.Contains("ERROR TORMEVEL.KioskLogger - gui error 6", _kiosk.Log);
        }

        [Fact]
        public void GetReportedVersion_AnswersTheInstalledVersion()
        {
            _kiosk.Start();

            var version = JObject.Parse(Call("GET", "/settings/version/reported").Item2);

            Assert.Equal("1.0.0.0", (string)version["Version"]);
        }

        [Fact]
        public void Properties_AndTheJsBridgeScript()
        {
            _kiosk.Start();

            var transaction = JObject.Parse(Call("GET", "/transaction/properties").Item2);
            Assert.False((bool)transaction["multipleTenders"]);
            // Exactly one payment method is expected, the configured pinpad, and it is compared as
            // compact JSON.
            Assert.Equal("{'id':'Fake','type':'Cardreader','eventContract':'Basic'}".Replace('\'', '"'),
                transaction["paymentMethods"].Single().ToString(Newtonsoft.Json.Formatting.None));

            Assert.Equal("orderconfirmation,cashreceipt", (string)JObject.Parse(Call("GET", "/printing/properties").Item2)["receiptTypes"]);

            var (status, script) = Call("GET", "/bridge/jsbridge.js");
            Assert.Equal(200, status);
            Assert.Contains("/jsbridge", script);
        }

        [Fact]
        public void KioskSocket_AnswersTheGuisMessages()
        {
            _kiosk.Start();
            using (var gui = new ServiceSocket("/kiosk"))
            {
                gui.SendMessage("PingMessage");
                gui.Next("PongMessage");

                gui.SendMessage("GetDeviceIdMessage");
                Assert.Equal("kiosk-1", (string)gui.Next("DeviceIdMessage")["DeviceId"]);

                // The extra field reports the shell's version, which ends up in the reported
                // deviceInfo.
                gui.SendMessage("GetDesiredKioskSettingsMessage", "'shellVersion':'3.1'");
                var settings = gui.Next("DesiredKioskSettingsMessage");
                Assert.Equal("Open", Status(settings));
                Assert.True((bool)settings["ConnectionOk"]);
                Assert.Equal("3.1", (string)_kiosk.Reported("deviceInfo")["shellVersion"]);

                gui.SendMessage("GuiLogMessage", "'Severity':'Warning','Message':'gui warning 13'");
                gui.SendMessage("RestartKioskMessage");
                // Only the logged announcement of the restart is checked.
                Assert.True(SpinWait.SpinUntil(() => _kiosk.Log.Contains("Kiosk restarting in 10 seconds"), 5000));
                Assert.Contains("WARN  TORMEVEL.KioskGuiConnector.GuiLogMessageHandler - gui warning 13", _kiosk.Log);
            }
        }

        [Fact]
        public void JsBridgeSocket_SendsHeartbeats_AndTheScannersCodes_AndTheServiceStopsWithTheScannerOpen()
        {
            // The Zebra scanner on a pseudo-terminal (stubs/SerialDevice, ptyshim.so preloaded as .ci/run does).
            var scanner = SerialDevicesCollection.Device("/dev/ttyUSB75", loopback: false);
            // The scanner settings point the service at the pseudo-terminal opened above.
            _kiosk.Start("{'Scanner':{'Name':'Zebra','Port':'/dev/ttyUSB75'}}");
            using (var bridge = new ServiceSocket("/jsbridge"))
            {
                // Two heartbeats, each within 3 seconds, show they keep coming.
                bridge.Next(m => (string)m["MessageType"] == "heartbeat", 3000);
                bridge.Next(m => (string)m["MessageType"] == "heartbeat", 3000);
                // The code ends with a carriage return, which the bridge strips before sending.
                scanner.Send(Encoding.ASCII.GetBytes("7350053850019\r"));
                Assert.Equal("7350053850019", (string)bridge.Next(m => (string)m["MessageType"] == "scanner/code-scanned")["Code"]);
            }
            // The device file is removed first, and then the service is stopped gracefully.
            File.Delete(scanner.PortName);

            _kiosk.Stop(graceful: true);
        }

        [Fact]
        public void DirectMethods_AreAnsweredByTheirHandlers()
        {
            _kiosk.Start();

            Assert.Equal("Pong", (string)_kiosk.Method("Ping")["payload"]["result"]);
            // With the configured pinpad, reconciliation reports True.
            Assert.Equal("True", (string)_kiosk.Method("PerformReconciliation")["payload"]["result"]);
            Assert.Equal("RenvidexMonitors reset.", (string)_kiosk.Method("ResetMonitors")["payload"]["result"]);
            Assert.Equal(200, (int)_kiosk.Method("OrderPlaced", "{'OrderReference':'R-1'}")["status"]);
            Assert.Equal(200, (int)_kiosk.Method("OrderPlacementFailed", "{'OrderReference':'R-1'}")["status"]);
            Assert.Equal(200, (int)_kiosk.Method("RestartKiosk", "{'ActionRequested':'RestartShell','ForceAction':false}")["status"]);

            Assert.Equal(200, (int)_kiosk.Method("SetInstallationStatusToError")["status"]);
            Assert.StartsWith("Error: Installation status manually set to error", (string)_kiosk.Reported("Version")["Status"]);

            // An update package from the hub's blob storage whose hash is not the one given is not installed.
            Directory.CreateDirectory(Path.Combine(_kiosk.HubData, "blobs", "packages"));
            // Four bytes served from the hub's blob folder. The hash '00' given below does not
            // match them.
            File.WriteAllBytes(Path.Combine(_kiosk.HubData, "blobs", "packages", "package.zip"), new byte[] { 0x50, 0x4B, 5, 6 });
            var update = _kiosk.Method("UpdateFox", "{'SaS':'http://127.0.0.1:" + _kiosk.Hub.UserPort + "/blobs/packages/package.zip','Hash':'00'}");
            // The failed check answers 500 and also writes the error into the reported Version
            // status.
            Assert.Equal(500, (int)update["status"]);
            Assert.StartsWith("Error: Package hash check failed", (string)_kiosk.Reported("Version")["Status"]);

            var logs = Path.Combine(_kiosk.Folder, "logs");
            Assert.Equal(200, (int)_kiosk.Method("UploadLogFiles", "{'logFilesPaths':'" + logs + "'}")["status"]);
            // The upload finishes after the answer, so this polls up to 5 seconds for the zip.
            Assert.True(SpinWait.SpinUntil(() => _kiosk.Blobs().Any(b => b.StartsWith("logfiles-kiosk-1-") && b.EndsWith(".zip")), 5000));
        }

        [Fact]
        public void MaintenanceAndTakeScreenshot_GoThroughTheGui()
        {
            _kiosk.Start();
            using (var gui = new ServiceSocket("/kiosk"))
            {
                // Forced, so the message goes to the GUI at once.
                Assert.Equal(200, (int)_kiosk.Method("Maintenance", "{'ActionRequested':'ClearCache','ForceAction':true}")["status"]);
                gui.Next("MaintenanceMessage");

                // Invoked without waiting, because the answer depends on the GUI replying with the
                // image, which happens below.
                var screenshot = _kiosk.Hub.InvokeMethod("kiosk-1", "TakeScreenshot", "{}", TimeSpan.FromSeconds(30));
                gui.Next("TakeScreenshotMessage");
                gui.SendMessage("ReturnScreenshotMessage", "'ImageBytes':'" + Convert.ToBase64String(new byte[] { 0xFF, 0xD8, 0xFF }) + "'");
                // Result blocks until the handler has uploaded the image and answered.
                Assert.Equal(200, (int)screenshot.Result["status"]);
                Assert.Contains("screenshots/kiosk-1-", (string)screenshot.Result["payload"]["result"]);
                Assert.Contains(_kiosk.Blobs(), b => b.StartsWith("screenshots/kiosk-1-"));
            }
        }

        [Fact]
        public void RestartService_EndsTheServiceWithExitCode1()
        {
            _kiosk.Start();

            // The answer leaves before the service ends, ten seconds later.
            var answer = _kiosk.Method("RestartService", "{'ForceAction':true}");
            Assert.Equal(200, (int)answer["status"]);
            Assert.Equal("Service restarting in 10 seconds.", (string)answer["payload"]["result"]);

            // The service must still be running after 5 seconds and must have ended within 15,
            // which brackets the announced 10-second delay.
            Assert.False(SpinWait.SpinUntil(() => !_kiosk.IsRunning, 5000));
            Assert.True(SpinWait.SpinUntil(() => !_kiosk.IsRunning, 15000));
            Assert.Contains("Exiting service with exitcode 1", _kiosk.Log);
        }

        [Fact]
        public void DesiredChanges_ReachTheGuiTheLogLevelAndTheUpdater()
        {
            _kiosk.Start();
            using (var gui = new ServiceSocket("/kiosk"))
            {
                try
                {
                    // With the log level at ERROR, the info line below must not reach the log,
                    // while the error line must.
                    _kiosk.Desired("{'Settings':{'AppInsightsLogLevel':'ERROR'}}");
                    gui.Next("DesiredKioskSettingsMessage");
                    Call("POST", "/kiosk/log/info", "hidden info 17");
                    Call("POST", "/kiosk/log/error", "shown error 17");

                    // A newer desired version makes the service send an update package request for
                    // that version.
                    _kiosk.Desired("{'Version':{'Version':'2.0.0.0'}}");
                    Assert.True(SpinWait.SpinUntil(() => _kiosk.Events("SendKioskUpdatePackage").Any(e => (string)e["properties"]["RequestedVersion"] == "2.0.0.0"), 10000));
                }
                finally
                {
                    // Restores the log level and removes Version (a null in a twin patch deletes
                    // the property). It then waits for the settings message, so the reset has
                    // landed before the next test.
                    _kiosk.Desired("{'Settings':{'AppInsightsLogLevel':'DEBUG'},'Version':null}");
                    gui.Next("DesiredKioskSettingsMessage");
                }
            }
            Assert.Contains("shown error 17", _kiosk.Log);
            Assert.DoesNotContain("hidden info 17", _kiosk.Log);
        }

        [Fact]
        public void DeviceMonitor_RunsTheMonitors_SendsTheirTelemetry_AndItsRulesCloseAndOpenTheKiosk()
        {
            var queue = Path.Combine(_kiosk.SpoolerRoot, "kiosk-printer");
            Directory.CreateDirectory(queue);
            // Starts with the printer monitored every 300 ms against the queue folder above, plus
            // three monitors listed in the escaped MonitorsJson string.
            _kiosk.Start(@"{'PrinterName':'SNBC Printer S80','RestaurantPrinterName':'Disabled','KioskPrinterSettings':
                {'PrinterQueueName':'kiosk-printer','MonitorInterval':300,'MonitorStartupDelay':0,'TimeoutPrinting':1000},
                'MonitorsJson':'[{""Name"":""Storage"",""Interval"":500,""ClassName"":""TORMEVEL.Monitor.StorageMonitor""},
                {""Name"":""Connection"",""Interval"":500,""ClassName"":""TORMEVEL.Monitor.ConnectionMonitor""},
                {""Name"":""Shell"",""Interval"":500,""ClassName"":""TORMEVEL.Monitor.ShellProcessMonitor""}]'}");
            using (var gui = new ServiceSocket("/kiosk"))
            {
                gui.SendMessage("GetDesiredKioskSettingsMessage");
                // Right after startup the first status may not be Open yet, so one more message is
                // read in that case.
                if (Status(gui.Next("DesiredKioskSettingsMessage")) != "Open")
                    Assert.Equal("Open", Status(gui.Next("DesiredKioskSettingsMessage")));

                // PAPER_OUT in the queue makes the printer check fail, which closes the kiosk.
                // Removing the file opens it again.
                File.WriteAllText(Path.Combine(queue, "status"), "PAPER_OUT");
                Assert.Equal("Closed", Status(gui.Next("DesiredKioskSettingsMessage")));
                Assert.False((bool)_kiosk.Reported("monitors")["kioskPrinterOk"]);

                File.Delete(Path.Combine(queue, "status"));
                Assert.Equal("Open", Status(gui.Next("DesiredKioskSettingsMessage")));
            }

            // Waits up to 10 seconds for a monitor event whose modules include all three source
            // types.
            Assert.True(SpinWait.SpinUntil(() => _kiosk.Events("MonitorEvent").Any(e =>
                new[] { "Storage", "ShellProcess", "Printer" }.All(e["body"]["modules"].Select(m => (string)m["sourceType"]).Contains)), 10000));
            Assert.Equal("RenvidexMonitors reset.", (string)_kiosk.Method("ResetMonitors")["payload"]["result"]);

            // Once the client has connected again, the connection monitor says HelloCloud and answers HelloDevice.
            _kiosk.RestartHub();
            Assert.True(SpinWait.SpinUntil(() => _kiosk.Events("HelloCloud").Any(), 15000));
            var hello = _kiosk.Events("HelloCloud").Last();
            Assert.Equal("Hello cloud!", (string)_kiosk.Method("HelloDevice", "{'CorrelationId':'" + hello["correlationId"] + "'}")["payload"]["result"]);
        }

        [Fact]
        public void KioskClosedFile_ClosesTheKiosk_AfterTheOngoingPurchase_AndItsRemovalOpensIt()
        {
            _kiosk.Start();
            var closed = Path.Combine(_kiosk.Folder, ".kioskclosed");
            using (var gui = new ServiceSocket("/kiosk"))
            {
                File.WriteAllText(closed, "");
                // Creating the file closes the kiosk, and deleting it opens it again.
                Assert.Equal("closed", Status(gui.Next("DesiredKioskSettingsMessage")));
                File.Delete(closed);
                Assert.Equal("open", Status(gui.Next("DesiredKioskSettingsMessage")));

                gui.SendMessage("PurchaseStartedMessage");
                // Gives the service time to handle the purchase start before the file appears.
                Thread.Sleep(300);
                File.WriteAllText(closed, "");
                // While the purchase runs, no settings message may arrive within a second. Next
                // signals its timeout with an XunitException.
                Assert.Throws<Xunit.Sdk.XunitException>(() => gui.Next("DesiredKioskSettingsMessage", 1000));
                gui.SendMessage("PurchaseStoppedMessage");
                // The closing comes only once the purchase stops.
                Assert.Equal("closed", Status(gui.Next("DesiredKioskSettingsMessage")));
                File.Delete(closed);
                Assert.Equal("open", Status(gui.Next("DesiredKioskSettingsMessage")));
            }
        }

        [Fact]
        public void Http_WrongMethodIs500WithTheError_UnknownPathIs404_AndRequestsToOtherAddressesGet403()
        {
            _kiosk.Start();

            // This path accepts only GET. Other methods get 500 with the error as JSON.
            var (status, body) = Call("POST", "/kiosk/settings/desired");
            Assert.Equal(500, status);
            var error = JObject.Parse(body);
            Assert.Equal("Http method 'POST' is not supported.", (string)error["message"]);
            Assert.Equal("System.InvalidOperationException", (string)error["exceptionType"]);

            Assert.Equal(404, Call("GET", "/kiosk/nothing").Item1);
            // The server takes requests to ::1 and 127.0.0.1 only (the address the request came in on).
            Assert.Equal(403, Call("GET", "/kiosk/settings/desired", host: "127.0.0.2").Item1);
        }

        [Fact]
        public void FakeConnector_StartsFromTheAppSettings()
        {
            _kiosk.Stop();
            var config = Path.Combine(_kiosk.Folder, "TORMEVEL.exe.config");
            var original = File.ReadAllText(config);
            try
            {
                // Swaps the connector type in the config so the service starts with
                // FakeIoTHubConnector. The finally block stops that process and writes the
                // original config back.
                File.WriteAllText(config, original.Replace("\"DotnetIoTHubConnector\"", "\"FakeIoTHubConnector\""));
                _kiosk.Start("{'fake':true}");
                var settings = JObject.Parse(Call("GET", "/kiosk/settings/desired").Item2);
                // The FO Services URL the service then reports is a local address.
                Assert.StartsWith("http://127.0.0.1:", (string)settings["FOServicesUrl"]);
                Assert.Equal("Fake", (string)settings["PinpadName"]);
            }
            finally
            {
                _kiosk.Stop();
                File.WriteAllText(config, original);
            }
        }
    }
}
