using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using IoTHub;
using Newtonsoft.Json.Linq;
using WebSocketSharp;
using Xunit;

namespace Kiosk.Tests
{
    [CollectionDefinition("TORMEVEL")]
    public class TormevelCollection : ICollectionFixture<TormevelService>
    {
    }

    /// <summary>
    /// TORMEVEL.exe as built (004's output), run with `mono-service` from a folder of its own whose
    /// TORMEVEL.exe.config points at an IoT hub stand-in and an FO Services listener of the test process. Port
    /// 1337 is fixed by the program, so the tests that start it share one collection.
    /// </summary>
    public sealed class TormevelService : IDisposable
    {
        public const string DefaultSettings = @"{'KioskId':'1','Status':'Open','PinpadName':'Fake','PrinterName':'Fake',
            'RestaurantPrinterName':'Fake','IntrusionDetectorName':'Disabled','CultureCode':'sv-SE','StoreId':547,
            'FOServicesToken':'token-1','IsDemoKiosk':true,'AppInsightsLogLevel':'DEBUG','TelemetryInterval':1000,'MonitorsJson':
            '[{""Name"":""Storage"",""Interval"":500,""ClassName"":""TORMEVEL.Monitor.StorageMonitor""}]'}";

        private readonly string _root = Path.Combine(Path.GetTempPath(), "tormevel-" + Guid.NewGuid().ToString("N"));
        private readonly HttpListener _foServices = new HttpListener();
        private int _checkNumber = 100;
        private int _pid;
        private string _startedSettings;

        public IoTHubServer Hub { get; private set; }
        public string Folder { get; }
        public string SpoolerRoot { get; }

        /// <summary>The orders FO Services received.</summary>
        public BlockingCollection<JObject> Orders { get; } = new BlockingCollection<JObject>();

        /// <summary>How FO Services answers an order: status and body; default 201 with a check number.</summary>
        public Func<JObject, (int, string)> FoServicesAnswer { get; set; }

        public TormevelService()
        {
            Folder = Path.Combine(_root, "bin");
            SpoolerRoot = Path.Combine(_root, "winspool");
            Directory.CreateDirectory(Folder);
            Hub = new IoTHubServer(Path.Combine(_root, "iothub"), 0, 0);
            Desired("{'ChipDna':{'Terminal':{'TerminalId':'21345678'}}}");
            var foPort = FreePort();
            _foServices.Prefixes.Add($"http://127.0.0.1:{foPort}/");
            _foServices.Start();
            new Thread(ServeFoServices) { IsBackground = true }.Start();

            // The program as built: 004's output folder beside this test project's own.
            var bin = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/');
            var build = Path.Combine(bin, "../../../../../004_TORMEVEL/bin", Path.GetFileName(Path.GetDirectoryName(bin)), Path.GetFileName(bin));
            foreach (var file in Directory.GetFiles(build))
                File.Copy(file, Path.Combine(Folder, Path.GetFileName(file)));
            var config = XDocument.Load(Path.Combine(Folder, "TORMEVEL.exe.config"));
            void Set(string key, string value) => config.Root.Element("appSettings").Elements("add")
                .Single(e => (string)e.Attribute("key") == key).SetAttributeValue("value", value);
            Set("IoTHubConnectionString", $"HostName=127.0.0.1:{Hub.DevicePort};DeviceId=kiosk-1;SharedAccessKey=none;");
            Set("TORMEVEL.OrderHandler", "LocalOrderHandler");
            Set("Storage.ConnectionString", $"DefaultEndpointsProtocol=http;AccountName=kiosk;AccountKey=a2lvc2s=;BlobEndpoint=http://127.0.0.1:{Hub.UserPort}/blobs");
            Set("TORMEVEL.FakeSettings.FOServicesUrl", $"http://127.0.0.1:{foPort}");
            config.Save(Path.Combine(Folder, "TORMEVEL.exe.config"));
        }

        public static int FreePort()
        {
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            var port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            return port;
        }

        private void ServeFoServices()
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = _foServices.GetContext(); }
                catch (Exception) { return; }
                var order = JObject.Parse(new StreamReader(context.Request.InputStream).ReadToEnd());
                order["headers"] = new JObject(context.Request.Headers.AllKeys.Select(k => new JProperty(k, context.Request.Headers[k])));
                Orders.Add(order);
                var (status, body) = FoServicesAnswer?.Invoke(order) ?? (201, "{'CheckNumber':'" + Interlocked.Increment(ref _checkNumber) +
                    "','OrderReceiptData':{'CurrencyIsoCode':'SEK','CurrencyDecimalDigits':2,'TotalPrice':{'Gross':12900,'Net':11518," +
                    "'Vat':[{'VatType':'12%','Amount':1382}]},'OrderLines':[{'Title':'Burger','Quantity':1,'LinePrice':{'Gross':12900},'OrderLines':[]}]}}");
                var bytes = Encoding.UTF8.GetBytes(body.Replace('\'', '"'));
                context.Response.StatusCode = status;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        /// <summary>
        /// Runs the service with the default desired settings patched by settingsPatch, restarting it when it runs
        /// with others.
        /// </summary>
        public void Start(string settingsPatch = "{}")
        {
            if (IsRunning && _startedSettings == settingsPatch)
                return;
            Stop();
            Settings(settingsPatch);
            var lockFile = Path.Combine(_root, "tormevel.lock");
            File.Delete(lockFile);
            Run("mono-service", $"-l:{lockFile} -d:{Folder} TORMEVEL.exe").WaitForExit();
            Assert.True(SpinWait.SpinUntil(() => File.Exists(lockFile) && File.ReadAllText(lockFile).Trim().Length > 0, 10000), "mono-service wrote no lock file");
            _pid = int.Parse(File.ReadAllText(lockFile).Trim());
            Assert.True(SpinWait.SpinUntil(() =>
            {
                Thread.Sleep(100);
                return !IsRunning || Call("GET", "/settings/version/reported").Item1 == 200;
            }, 30000), "TORMEVEL did not start:\n" + Log);
            Assert.True(IsRunning, "TORMEVEL stopped:\n" + Log);
            _startedSettings = settingsPatch;
        }

        /// <summary>Sets the desired settings in the hub: the default ones patched by settingsPatch.</summary>
        public void Settings(string settingsPatch = "{}")
        {
            Hub.UpdateDesired("kiosk-1", new JObject { ["Settings"] = null });
            var settings = JObject.Parse(DefaultSettings);
            settings.Merge(JObject.Parse(settingsPatch));
            settings["FOServicesUrl"] = _foServices.Prefixes.Single().TrimEnd('/');
            Hub.UpdateDesired("kiosk-1", new JObject { ["Settings"] = settings });
        }

        /// <summary>
        /// Changes the desired settings of the running service to the default ones patched by settingsPatch and waits
        /// until it uses them.
        /// </summary>
        public void Switch(string settingsPatch = "{}")
        {
            var settings = JObject.Parse(DefaultSettings);
            settings.Merge(JObject.Parse(settingsPatch));
            var round = 0;
            Assert.True(SpinWait.SpinUntil(() =>
            {
                // Sent again every 2 s: a change that comes while the service is still starting may be lost.
                if (round++ % 20 == 0)
                    Settings(settingsPatch);
                Thread.Sleep(100);
                var used = JObject.Parse(Call("GET", "/kiosk/settings/desired").Item2);
                return settings.Properties().All(p => JToken.DeepEquals(p.Value, used[p.Name]) || p.Value.Type == JTokenType.Object) &&
                    JToken.DeepEquals(JObject.Parse(Call("GET", "/transaction/properties").Item2)["paymentMethods"][0]["id"], settings["PinpadName"]);
            }, 10000), "TORMEVEL did not take the settings " + settingsPatch);
        }

        /// <summary>A print queue of the spooler stand-in, empty.</summary>
        public string Queue(string name)
        {
            var queue = Path.Combine(SpoolerRoot, name);
            if (Directory.Exists(queue))
                Directory.Delete(queue, true);
            Directory.CreateDirectory(queue);
            return queue;
        }

        public Process Run(string file, string arguments)
        {
            var start = new ProcessStartInfo(file, arguments)
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
                WorkingDirectory = Folder
            };
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            start.EnvironmentVariables["WINSPOOL_ROOT"] = SpoolerRoot;
            start.EnvironmentVariables["TERM"] = "xterm";
            return Process.Start(start);
        }

        public bool IsRunning => _pid != 0 && Directory.Exists("/proc/" + _pid);

        /// <summary>
        /// Stops the service as its users do (kill of the lock file's pid), or at once, and waits until it has ended.
        /// </summary>
        public void Stop(bool graceful = false)
        {
            if (IsRunning)
            {
                Process.Start("sh", $"-c \"kill -{(graceful ? "TERM" : "KILL")} {_pid}\"").WaitForExit();
                Assert.True(SpinWait.SpinUntil(() => !IsRunning, 20000), "TORMEVEL did not stop");
            }
            _pid = 0;
        }

        public string Log
        {
            get
            {
                var path = Path.Combine(Folder, "logs", "TORMEVEL.log");
                if (!File.Exists(path))
                    return "";
                using (var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                    return reader.ReadToEnd();
            }
        }

        /// <summary>An HTTPS request to the service; returns the status code and body.</summary>
        public static (int, string) Call(string method, string path, string body = "", string host = "127.0.0.1")
        {
            var request = (HttpWebRequest)WebRequest.Create("https://" + host + ":1337" + path);
            request.Method = method;
            request.Timeout = 30000;
            request.ServerCertificateValidationCallback = (_, __, ___, ____) => true;
            request.KeepAlive = false;
            if (method != "GET")
            {
                var bytes = Encoding.UTF8.GetBytes(body.Replace('\'', '"'));
                request.ContentLength = bytes.Length;
                using (var stream = request.GetRequestStream())
                    stream.Write(bytes, 0, bytes.Length);
            }
            HttpWebResponse response;
            try { response = (HttpWebResponse)request.GetResponse(); }
            catch (WebException ex) when (ex.Response != null) { response = (HttpWebResponse)ex.Response; }
            catch (WebException) { return (0, null); }
            using (response)
            using (var reader = new StreamReader(response.GetResponseStream()))
                return ((int)response.StatusCode, reader.ReadToEnd());
        }

        /// <summary>Calls a direct method through the hub; returns {status, payload}.</summary>
        public JObject Method(string name, string payload = "{}") =>
            Hub.InvokeMethod("kiosk-1", name, payload.Replace('\'', '"'), TimeSpan.FromSeconds(30)).Result;

        /// <summary>The events (device-to-cloud messages) the service sent of a message type.</summary>
        public JObject[] Events(string messageType) => Hub.ReadEvents("kiosk-1").OfType<JObject>()
            .Where(e => e["properties"] is JObject properties && (string)properties["MessageType"] == messageType).ToArray();

        /// <summary>The names of the blobs the service uploaded.</summary>
        public string[] Blobs()
        {
            var folder = Path.Combine(_root, "iothub", "blobs", "uploads", "kiosk-1");
            return Directory.Exists(folder)
                ? Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Select(f => f.Substring(folder.Length + 1)).ToArray()
                : new string[0];
        }

        public string HubData => Path.Combine(_root, "iothub");

        /// <summary>The hub goes down and comes back on its ports, with its data.</summary>
        public void RestartHub()
        {
            Hub.Dispose();
            Hub = new IoTHubServer(HubData, Hub.DevicePort, Hub.UserPort);
        }

        public void Desired(string patch) => Hub.UpdateDesired("kiosk-1", JObject.Parse(patch));

        public JToken Reported(string property) => Hub.ReadTwin("kiosk-1")["reported"][property];

        public void Dispose()
        {
            Stop();
            _foServices.Close();
            Hub.Dispose();
            Directory.Delete(_root, true);
        }
    }

    /// <summary>A client of one of the service's websockets (wss://127.0.0.1:1337/...), keeping what it receives.</summary>
    public sealed class ServiceSocket : IDisposable
    {
        private readonly WebSocket _socket;
        private readonly BlockingCollection<JObject> _messages = new BlockingCollection<JObject>();

        public ServiceSocket(string path)
        {
            _socket = new WebSocket("wss://127.0.0.1:1337" + path);
            _socket.SslConfiguration.EnabledSslProtocols = SslProtocols.Tls12;
            _socket.SslConfiguration.ServerCertificateValidationCallback = (_, __, ___, ____) => true;
            _socket.OnMessage += (_, e) => _messages.Add(JObject.Parse(e.Data));
            _socket.Connect();
            Assert.Equal(WebSocketState.Open, _socket.ReadyState);
        }

        public void Send(string message) => _socket.Send(message.Replace('\'', '"'));

        /// <summary>Sends a GUI message of the given type (short name in TORMEVEL.Contracts.Service.Messages).</summary>
        public void SendMessage(string type, string fields = "") =>
            Send("{'MessageTypeName':'TORMEVEL.Contracts.Service.Messages." + type + "'" + (fields == "" ? "" : "," + fields) + "}");

        /// <summary>The next message that matches, skipping the others; fails after the timeout.</summary>
        public JObject Next(Func<JObject, bool> match, int timeoutMs = 10000)
        {
            var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (_messages.TryTake(out var message, Math.Max(0, (int)(until - DateTime.UtcNow).TotalMilliseconds)))
                if (match(message))
                    return message;
            throw new Xunit.Sdk.XunitException("no matching message on the socket");
        }

        public JObject Next(string messageType, int timeoutMs = 10000) =>
            Next(m => ((string)m["MessageTypeName"] ?? "").EndsWith("." + messageType), timeoutMs);

        /// <summary>The names of the /transaction messages received until none came for a while.</summary>
        public string[] Names(int quietMs = 1000)
        {
            var names = new System.Collections.Generic.List<string>();
            while (_messages.TryTake(out var message, quietMs))
                names.Add((string)message["Name"]);
            return names.ToArray();
        }

        public void Dispose() => _socket.Close();
    }
}
