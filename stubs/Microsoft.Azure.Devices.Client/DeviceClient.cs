// Stand-in for the Azure IoT device SDK's DeviceClient (Microsoft.Azure.Devices.Client). It reaches the IoT hub
// stand-in (stubs/IoTHub) named by the connection string's HostName (host:port) over TCP, one JSON object per
// line: requests {"op","id",...} answered by {"op":"reply","id","ok","result"|"error"}; the hub pushes
// {"op":"desired","patch"} and {"op":"method","rid","name","payload"}, and the device answers a method with
// {"op":"methodResponse","rid","status","payload"}.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Azure.Devices.Client.Exceptions;
using Microsoft.Azure.Devices.Shared;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.Azure.Devices.Client
{
    public class DeviceClient : IDisposable
    {
        private readonly string _host;
        private readonly int _port;
        private readonly string _deviceId;
        private readonly string _key;
        private readonly ConcurrentDictionary<int, TaskCompletionSource<JToken>> _pending = new ConcurrentDictionary<int, TaskCompletionSource<JToken>>();
        private readonly ConcurrentDictionary<string, Tuple<MethodCallback, object>> _methods = new ConcurrentDictionary<string, Tuple<MethodCallback, object>>();
        private readonly object _writeLock = new object();
        private TcpClient _tcp;
        private StreamWriter _writer;
        private int _nextId;
        private volatile bool _closing;
        private volatile bool _connected;
        private int _reconnecting;
        private DesiredPropertyUpdateCallback _desiredCallback;
        private object _desiredContext;
        private ConnectionStatusChangesHandler _statusHandler;

        private DeviceClient(string host, int port, string deviceId, string key)
        {
            _host = host;
            _port = port;
            _deviceId = deviceId;
            _key = key;
        }

        /// <summary>
        /// Reads "HostName=host:port;DeviceId=...;SharedAccessKey=..."; a HostName without a port uses 5671.
        /// </summary>
        public static DeviceClient CreateFromConnectionString(string connectionString, TransportType transportType, ClientOptions options = null)
        {
            string hostName = null, deviceId = null, key = null;
            foreach (var part in (connectionString ?? "").Split(';'))
            {
                var index = part.IndexOf('=');
                if (index <= 0) continue;
                var name = part.Substring(0, index).Trim();
                var value = part.Substring(index + 1).Trim();
                if (name.Equals("HostName", StringComparison.OrdinalIgnoreCase)) hostName = value;
                else if (name.Equals("DeviceId", StringComparison.OrdinalIgnoreCase)) deviceId = value;
                else if (name.Equals("SharedAccessKey", StringComparison.OrdinalIgnoreCase)) key = value;
            }
            // A connection string without SharedAccessKey is accepted here, and the key then goes
            // to the hub as null; the SDK's client rejects a connection string that has neither a
            // shared access key nor a signature unless it uses an X.509 certificate.
            if (string.IsNullOrEmpty(hostName) || string.IsNullOrEmpty(deviceId))
            {
                throw new ArgumentException("The connection string needs HostName and DeviceId");
            }
            var colon = hostName.LastIndexOf(':');
            return colon > 0
                ? new DeviceClient(hostName.Substring(0, colon), int.Parse(hostName.Substring(colon + 1)), deviceId, key)
                : new DeviceClient(hostName, 5671, deviceId, key);
        }

        public async Task OpenAsync(CancellationToken cancellationToken)
        {
            await Connect(cancellationToken).ConfigureAwait(false);
            _statusHandler?.Invoke(ConnectionStatus.Connected, ConnectionStatusChangeReason.Connection_Ok);
        }

        private async Task Connect(CancellationToken cancellationToken)
        {
            var tcp = new TcpClient();
            using (cancellationToken.Register(() => tcp.Close()))
            {
                try
                {
                    await tcp.ConnectAsync(_host, _port).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    tcp.Close();
                    throw new IotHubCommunicationException($"Could not reach the IoT hub at {_host}:{_port}: {ex.Message}");
                }
            }
            _tcp = tcp;
            var stream = tcp.GetStream();
            _writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
            var reader = new StreamReader(stream, Encoding.UTF8);
            new Thread(() => ReadLoop(reader, tcp)) { IsBackground = true, Name = "DeviceClient " + _deviceId }.Start();
            await Request("open", new JObject { ["deviceId"] = _deviceId, ["key"] = _key }, cancellationToken).ConfigureAwait(false);
            _connected = true;
        }

        /// <summary>Like the SDK's default retry policy: after a lost connection, tries again every 2 s until closed.</summary>
        private async Task Reconnect()
        {
            while (!_closing)
            {
                // Every retry waits a fixed 2 s, whereas the SDK's default retry policy waits with
                // exponential backoff and jitter.
                await Task.Delay(2000).ConfigureAwait(false);
                try
                {
                    await Connect(new CancellationTokenSource(15000).Token).ConfigureAwait(false);
                    _reconnecting = 0;
                    _statusHandler?.Invoke(ConnectionStatus.Connected, ConnectionStatusChangeReason.Connection_Ok);
                    return;
                }
                catch (Exception)
                {
                    _tcp?.Close();
                }
            }
        }

        public Task CloseAsync()
        {
            Close();
            return Task.FromResult(true);
        }

        public void Dispose() => Close();

        private void Close()
        {
            if (_closing) return;
            _closing = true;
            _tcp?.Close();
            // A fault in the application's handler does not stop the client from closing.
            try { _statusHandler?.Invoke(ConnectionStatus.Disabled, ConnectionStatusChangeReason.Client_Close); }
            catch (Exception) { }
        }

        public void SetConnectionStatusChangesHandler(ConnectionStatusChangesHandler statusChangesHandler)
        {
            _statusHandler = statusChangesHandler;
        }

        public Task SetDesiredPropertyUpdateCallbackAsync(DesiredPropertyUpdateCallback callback, object userContext)
        {
            _desiredCallback = callback;
            _desiredContext = userContext;
            return Task.FromResult(true);
        }

        /// <summary>A null handler removes the method; a call to a method with no handler is answered 501.</summary>
        public Task SetMethodHandlerAsync(string methodName, MethodCallback methodHandler, object userContext)
        {
            if (methodHandler == null) _methods.TryRemove(methodName, out _);
            else _methods[methodName] = Tuple.Create(methodHandler, userContext);
            return Task.FromResult(true);
        }

        public async Task<Twin> GetTwinAsync()
        {
            var result = await Request("getTwin", new JObject(), CancellationToken.None).ConfigureAwait(false);
            var twin = new Twin();
            twin.Properties.Desired = new TwinCollection(result["desired"] as JObject);
            twin.Properties.Reported = new TwinCollection(result["reported"] as JObject);
            return twin;
        }

        public Task UpdateReportedPropertiesAsync(TwinCollection reportedProperties)
        {
            return Request("updateReported", new JObject { ["patch"] = reportedProperties.AsJObject() }, CancellationToken.None);
        }

        public Task SendEventAsync(Message message, CancellationToken cancellationToken)
        {
            var body = new JObject
            {
                ["messageId"] = message.MessageId,
                ["correlationId"] = message.CorrelationId,
                ["userId"] = message.UserId,
                ["properties"] = JObject.FromObject(message.Properties),
                ["body"] = Convert.ToBase64String(message.GetBytes()),
            };
            return Request("sendEvent", new JObject { ["message"] = body }, cancellationToken);
        }

        public async Task UploadToBlobAsync(string blobName, Stream source, CancellationToken cancellationToken)
        {
            var content = new MemoryStream();
            await source.CopyToAsync(content).ConfigureAwait(false);
            await Request("uploadBlob", new JObject { ["name"] = blobName, ["content"] = Convert.ToBase64String(content.ToArray()) }, cancellationToken).ConfigureAwait(false);
        }

        private async Task<JToken> Request(string op, JObject request, CancellationToken cancellationToken)
        {
            // Any operation before OpenAsync throws here, whereas the SDK's client opens its
            // connection on the first operation.
            if (_closing || (!_connected && op != "open"))
            {
                throw new IotHubCommunicationException("The device client is not connected");
            }
            var id = Interlocked.Increment(ref _nextId);
            var reply = new TaskCompletionSource<JToken>(TaskCreationOptions.RunContinuationsAsynchronously);
            _pending[id] = reply;
            request["op"] = op;
            request["id"] = id;
            try
            {
                Write(request);
                using (cancellationToken.Register(() => reply.TrySetCanceled()))
                {
                    return await reply.Task.ConfigureAwait(false);
                }
            }
            finally
            {
                _pending.TryRemove(id, out _);
            }
        }

        private void Write(JObject message)
        {
            try
            {
                lock (_writeLock)
                {
                    _writer.WriteLine(message.ToString(Formatting.None));
                }
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException || ex is InvalidOperationException)
            {
                throw new IotHubCommunicationException("Lost the connection to the IoT hub: " + ex.Message);
            }
        }

        private void ReadLoop(StreamReader reader, TcpClient tcp)
        {
            try
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    var message = JObject.Parse(line);
                    switch ((string)message["op"])
                    {
                        case "reply":
                            // Every error the hub reports surfaces as
                            // IotHubCommunicationException, whereas the SDK throws more specific
                            // types, such as UnauthorizedException for a rejected key.
                            if (_pending.TryGetValue((int)message["id"], out var reply))
                            {
                                if ((bool)message["ok"]) reply.TrySetResult(message["result"]);
                                else reply.TrySetException(new IotHubCommunicationException((string)message["error"]));
                            }
                            break;
                        case "desired":
                            var callback = _desiredCallback;
                            if (callback != null)
                            {
                                var patch = new TwinCollection((JObject)message["patch"]);
                                Task.Run(() => callback(patch, _desiredContext));
                            }
                            break;
                        case "method":
                            Task.Run(() => AnswerMethod(message));
                            break;
                    }
                }
            }
            catch (Exception)
            {
            }
            if (tcp == _tcp) _connected = false;
            // Requests still waiting fail as soon as the link drops, whereas the SDK's default
            // retry policy retries them until the operation timeout.
            foreach (var pending in _pending.Values)
            {
                pending.TrySetException(new IotHubCommunicationException("Lost the connection to the IoT hub"));
            }
            if (!_closing && tcp == _tcp && Interlocked.Exchange(ref _reconnecting, 1) == 0)
            {
                _statusHandler?.Invoke(ConnectionStatus.Disconnected_Retrying, ConnectionStatusChangeReason.Communication_Error);
                Task.Run(Reconnect);
            }
        }

        private async Task AnswerMethod(JObject call)
        {
            var name = (string)call["name"];
            var payload = (string)call["payload"];
            MethodResponse response;
            if (_methods.TryGetValue(name, out var handler))
            {
                try
                {
                    response = await handler.Item1(new MethodRequest(name, payload == null ? null : Encoding.UTF8.GetBytes(payload)), handler.Item2).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    response = new MethodResponse(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { message = ex.Message })), 500);
                }
            }
            else
            {
                response = new MethodResponse(Encoding.UTF8.GetBytes("{\"message\":\"No handler for method '" + name + "'\"}"), 501);
            }
            try
            {
                Write(new JObject { ["op"] = "methodResponse", ["rid"] = call["rid"], ["status"] = response.Status, ["payload"] = response.ResultAsJson });
            }
            catch (IotHubCommunicationException)
            {
            }
        }
    }
}
