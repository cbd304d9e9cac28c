// Stand-in for the Azure IoT hub service. Devices (the DeviceClient stand-in) connect over TCP on 127.0.0.1 and
// speak one JSON object per line (protocol: stubs/Microsoft.Azure.Devices.Client/DeviceClient.cs). Users drive it
// over HTTP on 127.0.0.1 (routes below, README "Stand-ins"). Twins live in <data>/<deviceId>.twin.json, events
// in <data>/<deviceId>.events.jsonl. Like the hub's linked storage account, uploads go to
// <data>/blobs/<container>/<deviceId>/<name>, and GET /blobs/<path> serves <data>/blobs/<path> as a block blob,
// so blob URLs (SAS query ignored) of a storage account whose BlobEndpoint is http://127.0.0.1:<userPort>/blobs work.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IoTHub
{
    public class IoTHubServer : IDisposable
    {
        private readonly string _dataDirectory;
        private readonly string _uploadContainer;
        private readonly TcpListener _deviceListener;
        private readonly HttpListener _userListener = new HttpListener();
        private readonly ConcurrentDictionary<string, DeviceConnection> _devices = new ConcurrentDictionary<string, DeviceConnection>();
        private readonly object _fileLock = new object();

        public int DevicePort { get; }
        public int UserPort { get; }

        /// <summary>Port 0 picks a free port.</summary>
        public IoTHubServer(string dataDirectory, int devicePort, int userPort, string uploadContainer = "uploads")
        {
            _dataDirectory = Path.GetFullPath(dataDirectory);
            _uploadContainer = uploadContainer;
            Directory.CreateDirectory(_dataDirectory);
            _deviceListener = new TcpListener(IPAddress.Loopback, devicePort);
            _deviceListener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _deviceListener.Start();
            DevicePort = ((IPEndPoint)_deviceListener.LocalEndpoint).Port;
            if (userPort == 0)
            {
                var free = new TcpListener(IPAddress.Loopback, 0);
                free.Start();
                userPort = ((IPEndPoint)free.LocalEndpoint).Port;
                free.Stop();
            }
            UserPort = userPort;
            _userListener.Prefixes.Add($"http://127.0.0.1:{UserPort}/");
            _userListener.Start();
            new Thread(AcceptDevices) { IsBackground = true, Name = "IoTHub devices" }.Start();
            new Thread(ServeUsers) { IsBackground = true, Name = "IoTHub users" }.Start();
        }

        public void Dispose()
        {
            _deviceListener.Stop();
            _userListener.Close();
            foreach (var device in _devices.Values) device.Tcp.Close();
        }

        // ---- twin, events and blobs on disk ----

        private string TwinPath(string deviceId) => Path.Combine(_dataDirectory, deviceId + ".twin.json");

        public JObject ReadTwin(string deviceId)
        {
            lock (_fileLock)
            {
                var path = TwinPath(deviceId);
                // The twin this stub keeps holds only a desired and a reported object, with no
                // tags and without the $version and $metadata entries that Azure IoT Hub keeps in
                // each section and updates on every patch.
                var twin = File.Exists(path) ? JObject.Parse(File.ReadAllText(path)) : new JObject();
                if (!(twin["desired"] is JObject)) twin["desired"] = new JObject();
                if (!(twin["reported"] is JObject)) twin["reported"] = new JObject();
                return twin;
            }
        }

        /// <summary>Merges a patch into desired or reported properties: objects merge, null removes, others replace.</summary>
        private JObject PatchTwin(string deviceId, string section, JObject patch)
        {
            lock (_fileLock)
            {
                var twin = ReadTwin(deviceId);
                Merge((JObject)twin[section], patch);
                File.WriteAllText(TwinPath(deviceId), twin.ToString(Formatting.Indented));
                return (JObject)twin[section];
            }
        }

        private static void Merge(JObject target, JObject patch)
        {
            foreach (var property in patch.Properties())
            {
                if (property.Value.Type == JTokenType.Null) target.Remove(property.Name);
                else if (property.Value is JObject inner && target[property.Name] is JObject existing) Merge(existing, inner);
                else target[property.Name] = property.Value.DeepClone();
            }
        }

        private void RecordEvent(string deviceId, JObject message)
        {
            var bytes = Convert.FromBase64String((string)message["body"] ?? "");
            var text = Encoding.UTF8.GetString(bytes);
            JToken body;
            try { body = JToken.Parse(text); } catch (JsonException) { body = text; }
            var entry = new JObject
            {
                ["enqueuedTime"] = DateTimeOffset.UtcNow.ToString("o"),
                ["messageId"] = message["messageId"],
                ["correlationId"] = message["correlationId"],
                ["userId"] = message["userId"],
                ["properties"] = message["properties"],
                ["body"] = body,
            };
            lock (_fileLock)
            {
                File.AppendAllText(Path.Combine(_dataDirectory, deviceId + ".events.jsonl"), entry.ToString(Formatting.None) + "\n");
            }
        }

        public JArray ReadEvents(string deviceId)
        {
            lock (_fileLock)
            {
                var path = Path.Combine(_dataDirectory, deviceId + ".events.jsonl");
                return new JArray(File.Exists(path) ? File.ReadAllLines(path).Where(l => l.Length > 0).Select(JObject.Parse) : Enumerable.Empty<JObject>());
            }
        }

        private string BlobDirectory(string deviceId) => Path.Combine(_dataDirectory, "blobs", _uploadContainer, deviceId);

        private void StoreBlob(string deviceId, string name, byte[] content)
        {
            var root = BlobDirectory(deviceId);
            var path = Path.GetFullPath(Path.Combine(root, name));
            if (!path.StartsWith(root + Path.DirectorySeparatorChar))
            {
                throw new InvalidOperationException("Blob name '" + name + "' leaves the device's container");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, content);
        }

        // ---- the device side ----

        private class DeviceConnection
        {
            public TcpClient Tcp;
            public StreamWriter Writer;
            public readonly ConcurrentDictionary<string, TaskCompletionSource<JObject>> Calls = new ConcurrentDictionary<string, TaskCompletionSource<JObject>>();

            public void Send(JObject message)
            {
                lock (Writer) Writer.WriteLine(message.ToString(Formatting.None));
            }
        }

        private void AcceptDevices()
        {
            while (true)
            {
                TcpClient tcp;
                try { tcp = _deviceListener.AcceptTcpClient(); }
                catch (Exception) { return; }
                new Thread(() => ServeDevice(tcp)) { IsBackground = true, Name = "IoTHub device" }.Start();
            }
        }

        private void ServeDevice(TcpClient tcp)
        {
            var stream = tcp.GetStream();
            var connection = new DeviceConnection { Tcp = tcp, Writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" } };
            var reader = new StreamReader(stream, Encoding.UTF8);
            string deviceId = null;
            try
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    var message = JObject.Parse(line);
                    var op = (string)message["op"];
                    if (op == "methodResponse")
                    {
                        if (connection.Calls.TryRemove((string)message["rid"], out var call)) call.TrySetResult(message);
                        continue;
                    }
                    var reply = new JObject { ["op"] = "reply", ["id"] = message["id"], ["ok"] = true };
                    try
                    {
                        if (op == "open")
                        {
                            // Any device id that is a valid file name is accepted here with no
                            // key, token or certificate, unlike Azure IoT Hub, which lets a device
                            // connect only when it is registered in the hub's identity registry
                            // and has authenticated.
                            deviceId = (string)message["deviceId"];
                            if (string.IsNullOrEmpty(deviceId) || deviceId.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                            {
                                throw new InvalidOperationException("Invalid device id '" + deviceId + "'");
                            }
                            if (_devices.TryGetValue(deviceId, out var previous)) previous.Tcp.Close();
                            _devices[deviceId] = connection;
                            Console.WriteLine($"{DateTime.Now:T} device '{deviceId}' connected");
                        }
                        else if (deviceId == null) throw new InvalidOperationException("Open the connection first");
                        else if (op == "getTwin") reply["result"] = ReadTwin(deviceId);
                        else if (op == "updateReported") PatchTwin(deviceId, "reported", (JObject)message["patch"]);
                        else if (op == "sendEvent") RecordEvent(deviceId, (JObject)message["message"]);
                        else if (op == "uploadBlob") StoreBlob(deviceId, (string)message["name"], Convert.FromBase64String((string)message["content"]));
                        else throw new InvalidOperationException("Unknown operation '" + op + "'");
                    }
                    catch (Exception ex) when (!(ex is IOException))
                    {
                        reply["ok"] = false;
                        reply["error"] = ex.Message;
                    }
                    connection.Send(reply);
                }
            }
            catch (Exception)
            {
            }
            tcp.Close();
            if (deviceId != null && _devices.TryGetValue(deviceId, out var current) && current == connection)
            {
                _devices.TryRemove(deviceId, out _);
                Console.WriteLine($"{DateTime.Now:T} device '{deviceId}' disconnected");
            }
            foreach (var call in connection.Calls.Values) call.TrySetCanceled();
        }

        /// <summary>Saves the patch into the desired properties and sends it to the device when it is connected.</summary>
        public JObject UpdateDesired(string deviceId, JObject patch)
        {
            var desired = PatchTwin(deviceId, "desired", patch);
            if (_devices.TryGetValue(deviceId, out var connection))
            {
                try { connection.Send(new JObject { ["op"] = "desired", ["patch"] = patch }); }
                catch (Exception) { }
            }
            return desired;
        }

        /// <summary>Returns the device's {status, payload}, or null when the device is not connected; throws TimeoutException.</summary>
        public async Task<JObject> InvokeMethod(string deviceId, string methodName, string payload, TimeSpan timeout)
        {
            if (!_devices.TryGetValue(deviceId, out var connection)) return null;
            var rid = Guid.NewGuid().ToString("N");
            var call = new TaskCompletionSource<JObject>(TaskCreationOptions.RunContinuationsAsynchronously);
            connection.Calls[rid] = call;
            connection.Send(new JObject { ["op"] = "method", ["rid"] = rid, ["name"] = methodName, ["payload"] = payload });
            if (await Task.WhenAny(call.Task, Task.Delay(timeout)).ConfigureAwait(false) != call.Task)
            {
                connection.Calls.TryRemove(rid, out _);
                throw new TimeoutException($"Device '{deviceId}' did not answer '{methodName}' within {timeout.TotalSeconds} s");
            }
            var response = await call.Task.ConfigureAwait(false);
            var text = (string)response["payload"];
            JToken body = null;
            if (!string.IsNullOrEmpty(text))
            {
                try { body = JToken.Parse(text); } catch (JsonException) { body = text; }
            }
            return new JObject { ["status"] = response["status"], ["payload"] = body };
        }

        // ---- the user side (HTTP) ----

        private void ServeBlob(string name, HttpListenerResponse response)
        {
            var root = Path.Combine(_dataDirectory, "blobs");
            var path = Path.GetFullPath(Path.Combine(root, name));
            if (!path.StartsWith(root + Path.DirectorySeparatorChar) || !File.Exists(path))
            {
                response.StatusCode = 404;
                response.Close();
                return;
            }
            var bytes = File.ReadAllBytes(path);
            response.ContentType = "application/octet-stream";
            response.AddHeader("x-ms-blob-type", "BlockBlob");
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }

        private void ServeUsers()
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = _userListener.GetContext(); }
                catch (Exception) { return; }
                Task.Run(() => ServeUser(context));
            }
        }

        private async Task ServeUser(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            int status = 200;
            JToken result;
            try
            {
                var body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
                var path = request.Url.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
                var route = path.Length >= 3 && path[0] == "devices" ? request.HttpMethod + " " + path[2] : request.HttpMethod + " " + request.Url.AbsolutePath;
                var deviceId = path.Length >= 2 ? path[1] : null;
                if (request.HttpMethod == "GET" && path[0] == "blobs")
                {
                    ServeBlob(string.Join("/", path.Skip(1)), response);
                    return;
                }
                if (path.Length == 1 && route == "GET /devices")
                {
                    result = new JArray(Directory.GetFiles(_dataDirectory, "*.twin.json")
                        .Select(f => Path.GetFileName(f).Replace(".twin.json", ""))
                        .Select(id => new JObject { ["deviceId"] = id, ["connected"] = _devices.ContainsKey(id) }));
                }
                else if (route == "GET twin" && path.Length == 3) result = ReadTwin(deviceId);
                else if (route == "PATCH twin" && path.Length == 4 && path[3] == "desired") result = UpdateDesired(deviceId, JObject.Parse(body));
                else if (route == "GET events" && path.Length == 3) result = ReadEvents(deviceId);
                else if (route == "GET blobs" && path.Length == 3)
                {
                    var root = BlobDirectory(deviceId);
                    result = new JArray(Directory.Exists(root)
                        ? Directory.GetFiles(root, "*", SearchOption.AllDirectories).OrderBy(f => f)
                            .Select(f => new JObject { ["name"] = f.Substring(root.Length + 1), ["size"] = new FileInfo(f).Length, ["path"] = f })
                        : Enumerable.Empty<JObject>());
                }
                else if (route == "POST methods" && path.Length == 4)
                {
                    // The stub accepts any whole number of seconds as the timeout, while Azure IoT
                    // Hub only allows a direct method response timeout of 5 to 300 seconds.
                    var seconds = int.TryParse(request.QueryString["timeout"], out var t) ? t : 30;
                    result = await InvokeMethod(deviceId, path[3], string.IsNullOrWhiteSpace(body) ? null : body, TimeSpan.FromSeconds(seconds)).ConfigureAwait(false);
                    if (result == null)
                    {
                        status = 404;
                        result = new JObject { ["message"] = $"Device '{deviceId}' is not connected" };
                    }
                }
                else
                {
                    status = 404;
                    result = new JObject { ["message"] = "Unknown route " + request.HttpMethod + " " + request.Url.AbsolutePath };
                }
            }
            catch (TimeoutException ex)
            {
                status = 504;
                result = new JObject { ["message"] = ex.Message };
            }
            catch (Exception ex)
            {
                status = 400;
                result = new JObject { ["message"] = ex.Message };
            }
            try
            {
                var bytes = Encoding.UTF8.GetBytes(result.ToString(Formatting.Indented) + "\n");
                response.StatusCode = status;
                response.ContentType = "application/json";
                response.ContentLength64 = bytes.Length;
                response.OutputStream.Write(bytes, 0, bytes.Length);
                response.Close();
            }
            catch (Exception)
            {
            }
        }
    }
}
