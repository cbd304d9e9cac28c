/*
 * Runs each direct-method handler end to end. A handler starts listening on a
 * DotnetIoTHubConnector that is connected to a local IoTHubServer. The hub then invokes the method
 * by name, and the test checks the JSON answer, the device twin, files written under the blob
 * folder, or what RecordingGui captured. Each test instance gets its own temp folder, hub and
 * connector, and Dispose removes them. RecordingGui lets a test mark a purchase as ongoing and
 * then run by hand the steps a handler put off until the purchase ends.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using IoTHub;
using Newtonsoft.Json.Linq;
using TORMEVEL.Contracts;
using TORMEVEL.Contracts.Functions;
using TORMEVEL.Contracts.Interfaces;
using TORMEVEL.Contracts.Service.Messages;
using TORMEVEL.Exceptions;
using TORMEVEL.IoTHub;
using TORMEVEL.IoTHub.DotnetConnector;
using TORMEVEL.MethodCallHandlers;
using TORMEVEL.Monitor;
using TORMEVEL.Monitors;
using TORMEVEL.PaymentHandlers;
using Xunit;

namespace Kiosk.Tests
{
    /// <summary>The GUI side of the kiosk as the handlers see it: records what is sent and what waits for the purchase to end.</summary>
    internal class RecordingGui : IGuiConnector
    {
        /// <summary>
        /// Every message the handlers broadcast, in arrival order. Adds are made under a lock
        /// because a handler may broadcast from a background task.
        /// </summary>
        public readonly List<object> Sent = new List<object>();
        /// <summary>
        /// Steps handlers asked to run when the purchase ends. Nothing runs them on its own; a test
        /// takes one out and awaits it to act as the purchase ending.
        /// </summary>
        public readonly List<Func<Task>> AfterPurchase = new List<Func<Task>>();
        /// <summary>
        /// Called with each message right after it is recorded, so a test can play the GUI's reply.
        /// By default it does nothing.
        /// </summary>
        public Action<object> Answer = _ => { };
        /// <summary>
        /// Set by the tests; handlers read it to decide whether to act now or queue a step in
        /// AfterPurchase.
        /// </summary>
        public bool PurchaseIsOngoing { get; set; }

        /// <summary>
        /// Returns an already completed task, so a handler awaiting the broadcast never waits for
        /// work that Answer starts. The screenshot test relies on this, because its reply arrives
        /// later through another path.
        /// </summary>
        public Task BroadcastAsync(object message)
        {
            lock (Sent) Sent.Add(message);
            Answer(message);
            return Task.FromResult(true);
        }

        /// <summary>
        /// Records the step whatever runOnce says.
        /// </summary>
        public void AddPurchaseHasEndedEvent(Func<Task> t, bool runOnce) => AfterPurchase.Add(t);
    }

    /// <summary>The direct methods of 016, registered as Program does and invoked from the IoT hub stand-in.</summary>
    public class MethodCallHandlersTests : IDisposable
    {
        /// <summary>
        /// Unique per test instance, so twin state, blobs and log folders never leak between tests.
        /// Dispose deletes it recursively.
        /// </summary>
        private readonly string _data = Path.Combine(Path.GetTempPath(), "methods-" + Guid.NewGuid().ToString("N"));
        private readonly IoTHubServer _hub;
        private readonly DotnetIoTHubConnector _connector;
        private readonly RecordingGui _gui = new RecordingGui();

        public MethodCallHandlersTests()
        {
            // The connection string aims the connector at the hub's DevicePort. The device id
            // kiosk-1 must match the id used in every InvokeMethod, ReadTwin and blob path below.
            // Result blocks because a constructor cannot await.
            _hub = new IoTHubServer(_data, 0, 0);
            _connector = DotnetIoTHubConnector.CreateFromConnectionString($"HostName=127.0.0.1:{_hub.DevicePort};DeviceId=kiosk-1;SharedAccessKey=none;").Result;
        }

        /// <summary>
        /// The connector is closed before the hub, and the hub before its data folder is deleted.
        /// </summary>
        public void Dispose()
        {
            _connector.Dispose();
            _hub.Dispose();
            Directory.Delete(_data, true);
        }

        /// <summary>
        /// Registers the handler's method before invoking it, because the hub can only reach
        /// methods the connector already listens for. Later calls to an already listening handler
        /// go straight through _hub.InvokeMethod.
        /// </summary>
        private async Task<JObject> Call(IMethodCallHandler handler, string method, string payload = null)
        {
            await handler.StartListening();
            return await _hub.InvokeMethod("kiosk-1", method, payload, TimeSpan.FromSeconds(20));
        }

        /// <summary>
        /// Reads payload.result as a string. It fits only answers whose payload is an object.
        /// </summary>
        private static string Result(JObject answer) => (string)answer["payload"]["result"];

        /// <summary>
        /// Polls up to 100 times with 50 ms between tries (about 5 seconds), because uploads may
        /// land after the method has answered. It returns the file paths relative to the kiosk's
        /// upload folder, subfolders included. If the folder never appears, GetFiles throws.
        /// </summary>
        private JArray WaitForBlobs()
        {
            var root = Path.Combine(_data, "blobs", "uploads", "kiosk-1");
            for (var i = 0; i < 100 && !Directory.Exists(root); i++) Thread.Sleep(50);
            return new JArray(Directory.GetFiles(root, "*", SearchOption.AllDirectories).Select(f => f.Substring(root.Length + 1)));
        }

        [Fact]
        public async Task ReinitializeDeviceClient_ReplacesTheClientAndKeepsTheMethods()
        {
            // Collects every connection status change. TryTake below waits up to 5 seconds for the
            // first one, which shows the old client went away.
            var changes = new BlockingCollection<IoTHubConnectorStatus>();
            _connector.SetConnectionStatusChangesHandlerFunction(changes.Add);
            // Ping is registered before the client is replaced, so the later Ping call proves the
            // registered methods survive the new client.
            await new Ping(_connector).StartListening();
            // The handler replaces the client without waiting, so its answer may be lost with the old connection.
            try { await Call(new ReinitializeDeviceClient(_connector), "ReinitializeDeviceClient"); } catch (Exception) { }

            Assert.True(changes.TryTake(out _, 5000));
            // Gives the new client up to 2 seconds (20 × 100 ms) to reconnect. The Ping call that
            // follows is the real check.
            for (var i = 0; i < 20 && _connector.Status != IoTHubConnectorStatus.Connected; i++) await Task.Delay(100);
            var pong = await _hub.InvokeMethod("kiosk-1", "Ping", null, TimeSpan.FromSeconds(20));
            Assert.Equal(200, (int)pong["status"]);
            Assert.Equal("Pong", Result(pong));
        }

        [Fact]
        public async Task SetInstallationStatusToError_SetsTheReportedVersionStatus_AndKeepsTheVersion()
        {
            // Seeds a reported version, so the test can show that the handler rewrites only
            // Status.
            await _connector.SetReportedPropertyValue("Version", new ReportedVersionSettings { Version = "1.4.0", Status = "Installed" });
            var answer = await Call(new SetInstallationStatusToError(_connector), "SetInstallationStatusToError");

            Assert.Equal(200, (int)answer["status"]);
            var version = _hub.ReadTwin("kiosk-1")["reported"]["Version"];
            Assert.Equal("Error: Installation status manually set to error by method call", (string)version["Status"]);
            Assert.Equal("1.4.0", (string)version["Version"]);
        }

        [Fact]
        public async Task Maintenance_DuringAPurchase_WaitsForItsEnd_UnlessForced()
        {
            // Not forced and a purchase is ongoing, so the handler must queue the action instead
            // of broadcasting it.
            _gui.PurchaseIsOngoing = true;
            await Call(new MaintenanceService(_connector, _gui), "Maintenance", "{\"ActionRequested\":\"ClearCache\",\"ForceAction\":false}");
            Assert.Empty(_gui.Sent);
            // Running the single queued step is what finally sends the message to the GUI.
            await Assert.Single(_gui.AfterPurchase)();
            Assert.Equal(MaintenanceAction.ClearCache, ((MaintenanceMessage)Assert.Single(_gui.Sent)).ActionRequested);

            // Forced, with the purchase still marked ongoing. It is broadcast at once and adds no
            // second queued step.
            var forced = await _hub.InvokeMethod("kiosk-1", "Maintenance", "{\"ActionRequested\":\"RestartShell\",\"ForceAction\":true}", TimeSpan.FromSeconds(20));
            Assert.Equal("Maintenance message successfully delivered", Result(forced));
            Assert.Equal(2, _gui.Sent.Count);
            Assert.Equal(MaintenanceAction.RestartShell, Assert.IsType<MaintenanceMessage>(_gui.Sent[1]).ActionRequested);
            Assert.Single(_gui.AfterPurchase);
        }

        /// <summary>
        /// Calls a restart method, unforced, during a purchase; returns its result and the one step it left for the
        /// purchase's end (which it leaves from the background).
        /// </summary>
        private async Task<(string, Func<Task>)> CallDuringAPurchase(IMethodCallHandler handler, string method)
        {
            // The handler queues its step from the background after answering, so this polls up to
            // 2 seconds (100 × 20 ms) for it to appear.
            _gui.PurchaseIsOngoing = true;
            var answer = await Call(handler, method, "{\"ForceAction\":false}");
            for (var i = 0; i < 100 && _gui.AfterPurchase.Count == 0; i++) await Task.Delay(20);
            return (Result(answer), Assert.Single(_gui.AfterPurchase));
        }

        [Fact]
        public async Task RestartKiosk_DuringAPurchase_AnswersThatTheKioskRestartsAfterIt()
        {
            var (result, _) = await CallDuringAPurchase(new RestartKiosk(_connector, _gui), "RestartKiosk");
            Assert.Equal("Kiosk restarting after current purchase is completed.", result);
        }

        [Fact]
        public async Task RestartService_DuringAPurchase_ThrowsTheRestartWhenItEnds()
        {
            var (result, afterPurchase) = await CallDuringAPurchase(new RestartService(_connector, _gui), "RestartService");
            Assert.Equal("Service restarting in 10 seconds.", result);
            // The restart happens only when the queued step runs, and it shows up as a
            // RestartException thrown from that step.
            await Assert.ThrowsAsync<RestartException>(afterPurchase);
        }

        [Fact]
        public async Task ResetMonitors_ResetsTheDeviceMonitor_AndReportsAMissingOne()
        {
            var child = new ScriptedMonitor("RenvidexBoxMonitor");
            // The DeviceMonitor wraps the scripted child, so resetting it must reach the child.
            // That is checked through WasReset.
            var deviceMonitor = new DeviceMonitor(60000, "kiosk-1", new List<IMonitor> { child });
            Assert.Equal("RenvidexMonitors reset.", Result(await Call(new ResetMonitors(_connector, deviceMonitor), "ResetMonitors")));
            Assert.True(child.WasReset);

            // With no device monitor the call still answers 200. The failure is reported only in
            // the result text.
            var missing = await Call(new ResetMonitors(_connector, null), "ResetMonitors");
            Assert.Equal(200, (int)missing["status"]);
            Assert.StartsWith("RenvidexMonitors could not be reset.", Result(missing));
        }

        [Fact]
        public async Task UploadLogFiles_ZipsTheNewestLogOfEachFolderIntoABlob()
        {
            var service = Directory.CreateDirectory(Path.Combine(_data, "logs", "service")).FullName;
            var shell = Directory.CreateDirectory(Path.Combine(_data, "logs", "shell")).FullName;
            // old.log is backdated by a day, so new.log is the newest file in the service folder.
            // The shell folder has just one file. The zip must therefore hold exactly new.log and
            // shell.log.
            File.WriteAllText(Path.Combine(service, "old.log"), "old");
            File.SetLastWriteTime(Path.Combine(service, "old.log"), DateTime.Now.AddDays(-1));
            File.WriteAllText(Path.Combine(service, "new.log"), "service started");
            File.WriteAllText(Path.Combine(shell, "shell.log"), "shell started");

            // Several folders go in one logFilesPaths value, separated by ';'.
            var answer = await Call(new UploadLogFiles(_connector), "UploadLogFiles", new JObject { ["logFilesPaths"] = service + ";" + shell }.ToString());

            Assert.Equal(200, (int)answer["status"]);
            var blob = (string)Assert.Single(WaitForBlobs());
            Assert.StartsWith("logfiles-kiosk-1-", blob);
            Assert.Contains(blob, Result(answer));
            using (var zip = new ZipArchive(File.OpenRead(Path.Combine(_data, "blobs", "uploads", "kiosk-1", blob))))
            {
                // Entries are stored by bare file name, one per folder, and their order is not
                // relied on, so they are sorted before comparing.
                Assert.Equal(new[] { "new.log", "shell.log" }, zip.Entries.Select(e => e.Name).OrderBy(n => n));
                Assert.Equal("service started", new StreamReader(zip.GetEntry("new.log").Open()).ReadToEnd());
            }
        }

        [Fact]
        public async Task UploadLogFiles_WithoutPathsOrWithAMissingFolder_Fails()
        {
            var handler = new UploadLogFiles(_connector);
            // With no payload at all, or with a payload that lacks logFilesPaths, the answer is
            // 400. A named folder that does not exist gives 500, and no blob folder is created at
            // all.
            Assert.Equal(400, (int)(await Call(handler, "UploadLogFiles"))["status"]);
            Assert.Equal(400, (int)(await _hub.InvokeMethod("kiosk-1", "UploadLogFiles", "{\"paths\":\"x\"}", TimeSpan.FromSeconds(20)))["status"]);
            var missing = new JObject { ["logFilesPaths"] = Path.Combine(_data, "missing") }.ToString();
            Assert.Equal(500, (int)(await _hub.InvokeMethod("kiosk-1", "UploadLogFiles", missing, TimeSpan.FromSeconds(20)))["status"]);
            Assert.False(Directory.Exists(Path.Combine(_data, "blobs")));
        }

        [Fact]
        public async Task TakeScreenshot_AsksTheGui_UploadsTheImage_AndAnswersAReadUrl()
        {
            var image = new byte[] { 0xFF, 0xD8, 0xFF, 0xD9 };
            // Plays the GUI. About 300 ms after the request is broadcast, it pushes the image
            // through ScreenshotObservable, so the handler must already be waiting for it.
            _gui.Answer = message => Task.Delay(300).ContinueWith(_ => ScreenshotObservable.OnNextScreenshot(image));

            var answer = await Call(new TakeScreenshotMethod(_connector, _gui), "TakeScreenshot");

            Assert.IsType<TakeScreenshotMessage>(Assert.Single(_gui.Sent));
            var blob = (string)Assert.Single(WaitForBlobs());
            Assert.StartsWith("screenshots" + Path.DirectorySeparatorChar + "kiosk-1-", blob);
            Assert.Equal(image, File.ReadAllBytes(Path.Combine(_data, "blobs", "uploads", "kiosk-1", blob)));
            // In a shared access signature, sp=r grants read permission only.
            Assert.Contains("sp=r", (string)answer["payload"]["url"]);
        }

        [Fact]
        public async Task PerformReconciliation_WithoutAReconcilableHandler_AnswersWithoutAResult()
        {
            // With no reconcilable handler the call still answers 200, with a null payload.
            var none = await Call(new PerformReconciliation(_connector, null), "PerformReconciliation");
            Assert.Equal(200, (int)none["status"]);
            Assert.Null((string)none["payload"]);
        }

        [Fact]
        public async Task OrderPlacedAndOrderPlacementFailed_ReachTheirSubscribers()
        {
            var handler = new OrderPlacementResponseDeviceMethodHandler(_connector);
            var placed = new List<OrderPlacedOptions>();
            var failed = new List<OrderPlacementFailedOptions>();
            // Subscribing comes before any invocation, because each observable passes on only what
            // arrives after the subscription.
            handler.OrderPlaced.Subscribe(placed.Add);
            handler.OrderPlacementFailed.Subscribe(failed.Add);

            Assert.Equal(200, (int)(await Call(handler, OrderPlacedOptions.OrderPlacedDeviceMethodName, "{\"OrderNumber\":\"o-1\",\"CheckNumber\":\"17\",\"WasOrderPlacementSuccessful\":true}"))["status"]);
            await _hub.InvokeMethod("kiosk-1", OrderPlacementFailedOptions.OrderPlacementFailedDeviceMethodName, "{\"OrderReference\":\"o-2\",\"FailureReason\":\"closed\"}", TimeSpan.FromSeconds(20));
            // A body that is not JSON still gets 200 but reaches no subscriber, so placed stays at
            // a single entry.
            Assert.Equal(200, (int)(await _hub.InvokeMethod("kiosk-1", "OrderPlaced", "not json", TimeSpan.FromSeconds(20)))["status"]);

            Assert.Equal("17", Assert.Single(placed).CheckNumber);
            Assert.Equal("closed", Assert.Single(failed).FailureReason);
        }
    }
}
