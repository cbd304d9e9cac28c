/*
 * Drives DotnetIoTHubConnector against an IoTHubServer on loopback. The connector uses the device
 * port, while the test plays the hub's user side with plain HTTP calls on the user port through
 * User. Each test instance gets its own data directory under the temp path, which Dispose deletes
 * after stopping the server. The tests cover desired properties and their change listener, direct
 * methods and the statuses of their failures, and reported properties, events and blob uploads.
 * They also cover reconnecting after the server goes away and comes back.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using IoTHub;
using Microsoft.Azure.Devices.Client;
using Newtonsoft.Json.Linq;
using TORMEVEL.Contracts;
using TORMEVEL.IoTHub;
using TORMEVEL.IoTHub.DotnetConnector;
using Xunit;

namespace Kiosk.Tests
{
    /// <summary>The kiosk's IoT hub connector against the IoT hub stand-in, driven from the hub's user side.</summary>
    public class DotnetConnectorTests : IDisposable
    {
        private readonly string _data = Path.Combine(Path.GetTempPath(), "iothub-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Not readonly, since the reconnect test replaces the server with a new one on the same
        /// device port.
        /// </summary>
        private IoTHubServer _hub;

        public DotnetConnectorTests()
        {
            // With 0 for both ports, the ports actually used are read back through DevicePort and
            // UserPort.
            _hub = new IoTHubServer(_data, 0, 0);
        }

        public void Dispose()
        {
            _hub.Dispose();
            Directory.Delete(_data, true);
        }

        /// <summary>
        /// HostName points at the local device port. The connection string must keep matching that
        /// port when the server is started again.
        /// </summary>
        private Task<DotnetIoTHubConnector> Connect() =>
            DotnetIoTHubConnector.CreateFromConnectionString($"HostName=127.0.0.1:{_hub.DevicePort};DeviceId=kiosk-1;SharedAccessKey=none;");

        /// <summary>
        /// GET downloads the resource. Any other verb uploads the body, or an empty string when
        /// none is given. The reply is parsed as JSON either way.
        /// </summary>
        private JToken User(string method, string path, string body = null)
        {
            using (var web = new WebClient())
            {
                var url = $"http://127.0.0.1:{_hub.UserPort}/devices/kiosk-1/{path}";
                return JToken.Parse(method == "GET" ? web.DownloadString(url) : web.UploadString(url, method, body ?? ""));
            }
        }

        private static Task<MethodResponse> Pong(C2DMethodCallData _) =>
            Task.FromResult(new MethodResponse(Encoding.UTF8.GetBytes("{\"result\":\"Pong\"}"), 200));

        [Fact]
        public async Task DesiredSettings_AreReadFromTheHub_AndAChangeCallsTheListenerAgain()
        {
            // The desired twin is patched before connecting, so the first read already sees it.
            // DesiredKioskSettings reads the Settings section, and ChipDna is a separate section.
            User("PATCH", "twin/desired", "{\"Settings\":{\"KioskId\":\"k1\",\"PrinterName\":\"Fake\"},\"ChipDna\":{\"SettingsId\":\"5\"}}");
            using (var connector = await Connect())
            {
                var seen = new BlockingCollection<DesiredKioskSettings>();
                // The listener reads the whole desired properties again on each call. The test
                // expects one call right after registering, before any change.
                await connector.OnDesiredPropertyChanged<DesiredKioskSettings>(async () => seen.Add(await connector.GetDesiredProperties<DesiredKioskSettings>()));
                Assert.True(seen.TryTake(out var first, 5000));
                Assert.Equal("k1", first.KioskId);
                Assert.Equal("Fake", first.PrinterName);

                // The patch carries only AppInsightsLogLevel, yet KioskId is still k1, so the hub
                // keeps the earlier desired values.
                User("PATCH", "twin/desired", "{\"Settings\":{\"AppInsightsLogLevel\":\"DEBUG\"}}");
                Assert.True(seen.TryTake(out var changed, 5000));
                Assert.Equal("DEBUG", changed.AppInsightsLogLevel);
                Assert.Equal("k1", changed.KioskId);

                // A change under ChipDna alone should not call this kiosk-settings listener within
                // 500 ms.
                User("PATCH", "twin/desired", "{\"ChipDna\":{\"SettingsId\":\"6\"}}");
                Assert.False(seen.TryTake(out _, 500));
            }
        }

        [Fact]
        public async Task DirectMethod_InvokedFromTheHub_IsAnsweredByTheRegisteredHandler()
        {
            using (var connector = await Connect())
            {
                await connector.RegisterDeviceMethodHandler("Ping", Pong);
                var answer = User("POST", "methods/Ping", "{}");
                Assert.Equal(200, (int)answer["status"]);
                Assert.Equal("Pong", (string)answer["payload"]["result"]);
            }
        }

        [Fact]
        public async Task DirectMethod_HandlerFailures_AreAnsweredByTheConnector()
        {
            using (var connector = await Connect())
            {
                await connector.RegisterDeviceMethodHandler("Broken", _ => throw new InvalidOperationException("boom"));
                await connector.RegisterDeviceMethodHandler("Silent", _ => Task.FromResult<MethodResponse>(null));

                // A throwing handler is answered with status 500 and the exception message under
                // payload.Message. A null response gives 200, and a method with no handler gives
                // 501.
                var broken = User("POST", "methods/Broken", "{}");
                Assert.Equal(500, (int)broken["status"]);
                Assert.Equal("boom", (string)broken["payload"]["Message"]);
                Assert.Equal(200, (int)User("POST", "methods/Silent")["status"]);
                Assert.Equal(501, (int)User("POST", "methods/Unknown")["status"]);
            }
        }

        [Fact]
        public async Task ReportedProperties_Events_AndBlobs_ReachTheHub()
        {
            using (var connector = await Connect())
            {
                await connector.SetReportedProperties(new ReportedCurrentStatus { status = "Open", reason = "test" });
                await connector.SendEvent(new EventMessage { Data = new { MessageType = "HelloCloud" }, CorrelationId = "c1", Properties = { ["MessageType"] = "HelloCloud" } });
                await connector.SendContent(new byte[] { 1, 2, 3 }, "screenshots/kiosk-1.jpg");

                Assert.Equal("Open", (string)User("GET", "twin")["reported"]["currentStatus"]["status"]);
                Assert.Equal("Open", (await connector.GetReportedProperties<ReportedCurrentStatus>()).status);
                // The hub is fresh for each test, so the first event and the first blob are the
                // ones this test sent.
                var sent = User("GET", "events")[0];
                Assert.Equal("HelloCloud", (string)sent["body"]["MessageType"]);
                Assert.Equal("c1", (string)sent["correlationId"]);
                var blob = User("GET", "blobs")[0];
                Assert.Equal("screenshots/kiosk-1.jpg", (string)blob["name"]);
                Assert.Equal(3, (int)blob["size"]);
            }
        }

        [Fact]
        public async Task Reinitialize_FailsWhileTheHubIsDown_AndAfterwardsRegistersTheMethodsAgain()
        {
            using (var connector = await Connect())
            {
                await connector.RegisterDeviceMethodHandler("Ping", Pong);
                var port = _hub.DevicePort;
                // With the server gone, both sending and Reinitialize are expected to throw,
                // leaving the status Disconnected.
                _hub.Dispose();

                await Assert.ThrowsAnyAsync<Exception>(() => connector.SendEvent(new EventMessage { Data = "x" }));
                await Assert.ThrowsAnyAsync<Exception>(() => connector.Reinitialize());
                Assert.Equal(IoTHubConnectorStatus.Disconnected, connector.Status);

                // The new server uses the same data directory and device port. After Reinitialize,
                // Ping is answered again without the test registering it again.
                _hub = new IoTHubServer(_data, port, 0);
                await connector.Reinitialize();
                Assert.Equal(IoTHubConnectorStatus.Connected, connector.Status);
                Assert.Equal("Pong", (string)User("POST", "methods/Ping")["payload"]["result"]);
            }
        }
    }
}
