/*
 * Wraps an Azure IoT Hub DeviceClient for a single device behind a factory that retries until it
 * can build the client, open it, hook the desired-property and connection-status callbacks and
 * replay any remembered direct methods. Twin reads, telemetry and blob uploads first pass a status
 * gate, then run through LockAndExecuteWithRetries with a retry count, a delay and an optional
 * error-log payload. Status is written by Initialize, by the SDK status callback and by failing
 * desired-property listeners, and each SDK status change is forwarded to an optional caller
 * action. Desired-property listeners and device method registrations live in lists shared across
 * threads and guarded by locks on the lists themselves. Reinitialize builds a fresh client and
 * disposes the old one only after the new one has opened.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.ApplicationInsights;
using Microsoft.Azure;
using Microsoft.Azure.Devices.Client;
using Microsoft.Azure.Devices.Client.Exceptions;
using Microsoft.Azure.Devices.Shared;
using Microsoft.Azure.Storage;
using Microsoft.Azure.Storage.Blob;
using Newtonsoft.Json;

namespace TORMEVEL.IoTHub.DotnetConnector;

public partial class DotnetIoTHubConnector : IIoTHubConnector, IDisposable
{
    private readonly string _connectionString;
    private readonly IotHubConnectionType _connectionType;
    private DeviceClient _client;
    private bool _isDisposed;
    /// <summary>
    /// Starts at the default DateTimeOffset, so the first status check sees a huge elapsed time and
    /// lets the call through.
    /// </summary>
    private DateTimeOffset _lastTimeConnectionWasTested;
    /// <summary>
    /// Caller callback forwarded on every SDK status change; it survives client rebuilds because
    /// passing null never clears it.
    /// </summary>
    private Action<IoTHubConnectorStatus> _action;
    private readonly TelemetryClient _telemetryClient;
    /// <summary>
    /// Keyed by property name, and duplicate keys are allowed, with each entry called; Dispose sets
    /// this list to null.
    /// </summary>
    private List<KeyValuePair<string, Func<Task>>> _desiredPropertyValueChangeListeners = new List<KeyValuePair<string, Func<Task>>>();
    /// <summary>
    /// Holds one entry per method name so Initialize can replay the handlers onto each new client.
    /// </summary>
    private readonly List<KeyValuePair<string, Func<C2DMethodCallData, Task<MethodResponse>>>> _registeredDeviceMethods = new List<KeyValuePair<string, Func<C2DMethodCallData, Task<MethodResponse>>>>();
    /// <summary>
    /// Window within which a non-connected status makes EnsureConnectorIsNotDisconnected throw
    /// instead of letting a call probe the hub.
    /// </summary>
    private TimeSpan _intervalForTesting = TimeSpan.FromMinutes(1);

    private DotnetIoTHubConnector(string connectionString, IotHubConnectionType connectionType = IotHubConnectionType.Amqp)
    {
        _connectionString = connectionString;
        // The match needs a trailing semicolon: "HostName=h;DeviceId=dev1;SharedAccessKey=k" gives
        // "dev1", while a string ending in "DeviceId=dev1" fails and throws.
        Match match = Regex.Match(connectionString, "DeviceId=(?<deviceId>[^;]+);");
        if (!match.Success)
        {
            throw new ArgumentException("The connection string does not contain a DeviceId");
        }
        DeviceId = match.Groups["deviceId"].Value;
        _connectionType = connectionType;
        _telemetryClient = new TelemetryClient();
        // Tags every telemetry item from this client with the device id.
        _telemetryClient.Context.GlobalProperties.Add("DeviceId", DeviceId);
    }

    public static async Task<DotnetIoTHubConnector> CreateFromConnectionString(string connectionString, IotHubConnectionType connectionType = IotHubConnectionType.Amqp)
    {
        // Any exception, including the constructor's ArgumentException, is logged and retried
        // after a 60-second Thread.Sleep; the loop exits only by returning an initialized
        // connector.
        while (true)
        {
            try
            {
                Log.Debug(string.Format("Creating IoTHubConnector with connectionType={0}", connectionType));
                DotnetIoTHubConnector connector = new DotnetIoTHubConnector(connectionString, connectionType);
                await connector.Initialize().ConfigureAwait(false);
                return connector;
            }
            catch (Exception ex)
            {
                Log.Warn("Could not connect to IoTHub. Exception message: " + ex.Message + ". Retrying in 60 seconds.");
                Thread.Sleep(60000);
            }
        }
    }

    /// <summary>
    /// On failure the new client is closed, Status becomes Disconnected and the exception is
    /// rethrown, leaving _client untouched; on success the new client replaces _client.
    /// </summary>
    private async Task Initialize()
    {
        _telemetryClient.TrackEvent("Opening IoT hub connection");
        Status = IoTHubConnectorStatus.Connecting;
        Log.Info(string.Format("Setting IoTHubConnector status to {0}", Status));
        Log.Info(string.Format("Initializing DotnetIoTHubConnector using {0}", ToTransportType(_connectionType)));
        DeviceClient client = DeviceClient.CreateFromConnectionString(_connectionString, ToTransportType(_connectionType), (ClientOptions)null);
        Log.Debug("Connecting device client");
        CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
        // The 15-second limit applies only to OpenAsync; the later setup calls are not given this
        // token.
        cancellationTokenSource.CancelAfter(15000);
        try
        {
            await client.OpenAsync(cancellationTokenSource.Token).ConfigureAwait(false);
            Log.Debug("Connecting device twin");
            await client.SetDesiredPropertyUpdateCallbackAsync(OnDesiredPropertiesUpdated, null).ConfigureAwait(false);
            // Passing null keeps whatever _action was stored earlier, so the caller's callback
            // carries over to the new client.
            SetConnectionStatusChangesHandlerFunction(client, null);
            // Each name is already in the list, so the inner call adds nothing to the collection
            // being enumerated here.
            foreach (KeyValuePair<string, Func<C2DMethodCallData, Task<MethodResponse>>> registeredMethod in _registeredDeviceMethods)
            {
                Log.Info("Re-registering devicemethod " + registeredMethod.Key);
                await RegisterDeviceMethodHandler_Internal(client, registeredMethod.Key, registeredMethod.Value).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            Log.Error("Failed initializing device client", ex);
            try
            {
                if (client != null)
                {
                    await client.CloseAsync();
                }
            }
            catch
            {
            }
            if (Status != IoTHubConnectorStatus.Disconnected)
            {
                Status = IoTHubConnectorStatus.Disconnected;
                Log.Debug(string.Format("IoT Hub connection status Changed Status: {0}", Status));
            }
            throw;
        }
        // The new client is stored before the old one is disposed, so after the swap _client
        // refers to the open client.
        DeviceClient previousClient = _client;
        _client = client;
        previousClient?.Dispose();
        if (Status != IoTHubConnectorStatus.Connected)
        {
            Status = IoTHubConnectorStatus.Connected;
            Log.Debug(string.Format("IoT Hub connection status Changed Status: {0}", Status));
        }
    }

    public string DeviceId { get; private set; }

    public IoTHubConnectorStatus Status { get; private set; }

    /// <summary>
    /// A second call throws ObjectDisposedException; nulling the listener list makes later
    /// ActionDisposable removals a no-op.
    /// </summary>
    public void Dispose()
    {
        EnsureIsNotDisposed();
        _isDisposed = true;
        Log.Debug("DotnetIoTHubConnector disposing");
        _client.Dispose();
        _desiredPropertyValueChangeListeners.Clear();
        _desiredPropertyValueChangeListeners = null;
        Log.Debug("DotnetIoTHubConnector disposed");
    }

    public async Task<object> GetDesiredPropertyValue(string propertyName)
    {
        EnsureConnectorIsNotDisconnected();
        // Fetches the whole twin on each attempt, with 3 as the retry count and 500 ms between
        // tries.
        return await LockAndExecuteWithRetries<object>("GetDesiredPropertyValue", 3, async () =>
        {
            if (_client == null)
            {
                throw new NullReferenceException("IoT hub client is null");
            }
            Twin twin = await _client.GetTwinAsync().ConfigureAwait(false);
            if (twin?.Properties?.Desired.Contains(propertyName) == true)
            {
                return (object)twin.Properties.Desired[propertyName];
            }
            // A missing twin or key yields an empty anonymous object instead of a value.
            return new { };
        }, 500).ConfigureAwait(false);
    }

    public async Task<object> GetReportedPropertyValue(string propertyName)
    {
        EnsureConnectorIsNotDisconnected();
        // Same flow as GetDesiredPropertyValue, but it reads the reported section of the twin.
        return await LockAndExecuteWithRetries<object>("GetReportedPropertyValue", 3, async () =>
        {
            if (_client == null)
            {
                throw new NullReferenceException("IoT hub client is null");
            }
            Twin twin = await _client.GetTwinAsync().ConfigureAwait(false);
            if (twin?.Properties?.Reported.Contains(propertyName) == true)
            {
                return (object)twin.Properties.Reported[propertyName];
            }
            return new { };
        }, 500).ConfigureAwait(false);
    }

    /// <summary>
    /// Registers the handler, then runs it once right away so the caller can apply the current
    /// desired value; errors from that first run are logged, not thrown.
    /// </summary>
    public async Task<IDisposable> OnDesiredPropertyChanged(string propertyName, Func<Task> onDesiredPropertyChangedHandler)
    {
        EnsureIsNotDisposed();
        KeyValuePair<string, Func<Task>> listener = new KeyValuePair<string, Func<Task>>(propertyName, onDesiredPropertyChangedHandler);
        // The service's parts add their listeners from several threads at once.
        lock (_desiredPropertyValueChangeListeners)
        {
            _desiredPropertyValueChangeListeners.Add(listener);
        }
        try
        {
            await onDesiredPropertyChangedHandler();
        }
        catch (Exception ex)
        {
            Log.Error("Failed calling the registered on desired property changed handler for property '" + propertyName + "'", ex);
        }
        // The returned disposable removes the first list entry equal to this pair.
        return new ActionDisposable(() =>
        {
            // Dispose sets the list to null, so this check prevents locking on null afterwards.
            if (_desiredPropertyValueChangeListeners != null)
            {
                lock (_desiredPropertyValueChangeListeners)
                {
                    _desiredPropertyValueChangeListeners.Remove(listener);
                }
            }
        });
    }

    /// <summary>
    /// Binds to whatever client is current; Initialize replays the recorded handler onto later
    /// clients.
    /// </summary>
    public Task RegisterDeviceMethodHandler(string methodName, Func<C2DMethodCallData, Task<MethodResponse>> onMethodCalled)
    {
        return RegisterDeviceMethodHandler_Internal(_client, methodName, onMethodCalled);
    }

    private Task RegisterDeviceMethodHandler_Internal(DeviceClient client, string methodName, Func<C2DMethodCallData, Task<MethodResponse>> onMethodCalled)
    {
        EnsureIsNotDisposed();
        // The service's parts register their methods from several threads at once.
        lock (_registeredDeviceMethods)
        {
            // Only the first handler for a name is recorded, so a replay after reinitialization
            // uses that one even if a later handler was set for the same name.
            if (!_registeredDeviceMethods.Any(registeredMethod => registeredMethod.Key == methodName))
            {
                Log.Debug("Adding " + methodName + " to registeredDeviceMethods");
                _registeredDeviceMethods.Add(new KeyValuePair<string, Func<C2DMethodCallData, Task<MethodResponse>>>(methodName, onMethodCalled));
            }
        }
        Log.Debug("Registering device method listener for '" + methodName + "'");
        // The SDK handler wraps each call into C2DMethodCallData; a null response becomes an empty
        // 200, and an exception becomes a 500 whose body is the JSON-serialized exception.
        client.SetMethodHandlerAsync(methodName, async (request, userContext) =>
        {
            try
            {
                Log.Info("Received device method call for method '" + methodName + "'");
                MethodResponse response = await onMethodCalled(new C2DMethodCallData
                {
                    MethodName = methodName,
                    Body = request.DataAsJson,
                    DeviceId = DeviceId
                }).ConfigureAwait(false);
                Log.Info("Method call '" + methodName + "' handled properly.");
                if (response != null)
                {
                    return response;
                }
                return new MethodResponse(200);
            }
            catch (Exception ex)
            {
                Log.Error("Exception in RegisterDeviceMethodHandler_Internal: " + ex);
                string serializedException = JsonConvert.SerializeObject(ex);
                return new MethodResponse(Encoding.UTF8.GetBytes(serializedException), 500);
            }
        }, null);
        // Returns an already completed task.
        return Task.FromResult(true);
    }

    public async Task SendEvent(EventMessage eventMessage)
    {
        EnsureConnectorIsNotDisconnected();
        // The payload is eventMessage.Data as JSON, encoded in UTF-8; ids, properties and UserId
        // are copied onto the SDK message.
        string jsonPayload = JsonConvert.SerializeObject(eventMessage.Data);
        byte[] payloadBytes = Encoding.UTF8.GetBytes(jsonPayload);
        Message message = new Message(payloadBytes)
        {
            CorrelationId = eventMessage.CorrelationId,
            MessageId = eventMessage.MessageId
        };
        foreach (string key in eventMessage.Properties.Keys)
        {
            message.Properties.Add(key, eventMessage.Properties[key]);
        }
        message.UserId = eventMessage.UserId;
        // This Guid only ties the log lines of one send together and is separate from the
        // message's own CorrelationId.
        Guid correlationId = Guid.NewGuid();
        Log.Debug(string.Format("Event data to send (correlation id: {0}): ", correlationId) + jsonPayload);
        // The same Message instance is used on every attempt; each attempt has its own 10-second
        // timeout, with 250 ms between tries, and the payload is added to the error log.
        await LockAndExecuteWithRetries("SendEvent", 3, async () =>
        {
            Log.Debug(string.Format("Sending event message with correlation id {0}", correlationId));
            await _client.SendEventAsync(message, new CancellationTokenSource(10000).Token).ConfigureAwait(false);
            Log.Debug(string.Format("Successfully sent event message with correlation id {0}", correlationId));
        }, 250, () => "Message Data: " + jsonPayload).ConfigureAwait(false);
    }

    /// <summary>
    /// Throws only when Status is not Connected and the last check was within the interval;
    /// otherwise it stamps the time and lets the call proceed as a probe. With a one-minute
    /// interval and Status Disconnected, a check 30 s after the last one throws, while one 90 s
    /// after passes and resets the stamp, so calls in the next minute throw again.
    /// </summary>
    private void EnsureConnectorIsNotDisconnected()
    {
        TimeSpan timeSinceLastTest = DateTimeOffset.UtcNow - _lastTimeConnectionWasTested;
        if (Status != IoTHubConnectorStatus.Connected && timeSinceLastTest <= _intervalForTesting)
        {
            throw new IotHubCommunicationException(string.Format("IoTHubConnector is disconnected or busy trying to connect. Time since connection was last tested: {0}", timeSinceLastTest));
        }
        // The stamp is also refreshed while connected.
        _lastTimeConnectionWasTested = DateTimeOffset.UtcNow;
    }

    public async Task SendFile(string filePath, string blobName)
    {
        EnsureConnectorIsNotDisconnected();
        await LockAndExecuteWithRetries("SendFile", 3, async () =>
        {
            Log.Debug("Uploading blob using name '" + blobName + "'");
            // The file is reopened on each attempt, so every retry uploads from the start of the
            // file.
            using (FileStream stream = File.OpenRead(filePath))
            {
                await _client.UploadToBlobAsync(blobName, stream, new CancellationTokenSource(10000).Token).ConfigureAwait(false);
            }
            Log.Debug("Uploaded blob using name '" + blobName + "' finished");
        }, 250, () => "Blob Name: " + blobName + ", File Path: " + filePath).ConfigureAwait(false);
    }

    public async Task SendContent(byte[] content, string blobName)
    {
        EnsureConnectorIsNotDisconnected();
        await LockAndExecuteWithRetries("SendContent", 3, async () =>
        {
            Log.Debug("Uploading blob using name '" + blobName + "'");
            // A new stream per attempt means every retry starts reading from position zero.
            using (MemoryStream stream = new MemoryStream(content))
            {
                await _client.UploadToBlobAsync(blobName, stream, new CancellationTokenSource(10000).Token).ConfigureAwait(false);
            }
            Log.Debug("Uploaded blob using name '" + blobName + "' finished");
        }, 250, () => string.Format("Blob Name: {0}, Content Length: {1}", blobName, (long)content.Length)).ConfigureAwait(false);
    }

    /// <summary>
    /// Builds a SAS URL directly from storage settings, without the IoT Hub client or any status
    /// check; the blob path is "DeviceId/blobName".
    /// </summary>
    public string GetAdHocSasUrlForBlob(string blobName, SharedAccessBlobPermissions permission, int sasMinutesValid)
    {
        CloudStorageAccount storageAccount = CloudStorageAccount.Parse(CloudConfigurationManager.GetSetting("Storage.ConnectionString"));
        CloudBlockBlob blob = storageAccount.CreateCloudBlobClient()
            .GetContainerReference(CloudConfigurationManager.GetSetting("Storage.IoTHub.Blobs.ContainerName"))
            .GetBlockBlobReference(DeviceId + "/" + blobName);
        string sasToken = blob.GetSharedAccessSignature(new SharedAccessBlobPolicy
        {
            Permissions = permission,
            SharedAccessStartTime = DateTime.UtcNow.AddMinutes(-15),
            SharedAccessExpiryTime = DateTime.UtcNow.AddMinutes(sasMinutesValid)
        });
        // The SAS token already begins with "?", so plain concatenation forms the query string.
        return string.Format("{0}{1}", blob.Uri, sasToken);
    }

    /// <summary>
    /// Sends a patch holding only this one key and skips the status gate used by the other
    /// operations.
    /// </summary>
    public async Task SetReportedPropertyValue<T>(string propertyName, T propertyValue)
    {
        await LockAndExecuteWithRetries("SetReportedPropertyValue", 3, async () =>
        {
            Log.Info("Updating reported properties for " + propertyName);
            TwinCollection reportedProperties = new TwinCollection();
            reportedProperties[propertyName] = propertyValue;
            Log.Debug("Reported property data will be: " + JsonConvert.SerializeObject(propertyValue));
            await _client.UpdateReportedPropertiesAsync(reportedProperties).ConfigureAwait(false);
            Log.Debug("Reported properties updated");
        }, 500).ConfigureAwait(false);
    }

    private static TransportType ToTransportType(IotHubConnectionType type)
    {
        switch (type)
        {
            case IotHubConnectionType.Mqtt:
                // Mqtt maps to the WebSocket-only MQTT transport, Http maps to HTTP/1, and Amqp or
                // any other value maps to AMQP.
                return TransportType.Mqtt_WebSocket_Only;
            case IotHubConnectionType.Http:
                return TransportType.Http1;
            default:
                return TransportType.Amqp;
        }
    }

    private void EnsureIsNotDisposed()
    {
        if (_isDisposed)
        {
            throw new ObjectDisposedException("The DotnetIoTHubConnector instance is disposed and methods cannot be called on it after being disposed");
        }
    }

    /// <summary>
    /// Adapts a void action to the generic overload by returning a null string result.
    /// </summary>
    private async Task LockAndExecuteWithRetries(string actionNameForLogs, int numberOfRetries, Func<Task> action, int? millisecondDelayBetweenRetries = null, Func<string> getAdditionalLogDataOnErrorFunc = null)
    {
        await LockAndExecuteWithRetries<string>(actionNameForLogs, numberOfRetries, async () =>
        {
            await action();
            return null;
        }, millisecondDelayBetweenRetries, getAdditionalLogDataOnErrorFunc).ConfigureAwait(false);
    }

    public Task Reinitialize()
    {
        Log.Info("Trying to re-initialize iothubconnector.");
        // Runs Initialize through the same wrapper, passing 1 as the retry count and no delay; if
        // it fails, the previous client stays in place.
        return LockAndExecuteWithRetries("Reinitialize IoTHubConnector", 1, () => Initialize());
    }

    public void SetConnectionStatusChangesHandlerFunction(Action<IoTHubConnectorStatus> action = null)
    {
        if (_client != null)
        {
            SetConnectionStatusChangesHandlerFunction(_client, action);
        }
    }

    /// <summary>
    /// A null action keeps the stored one, which Initialize relies on when it rebinds each new
    /// client.
    /// </summary>
    public void SetConnectionStatusChangesHandlerFunction(DeviceClient client, Action<IoTHubConnectorStatus> action = null)
    {
        if (action != null)
        {
            _action = action;
        }
        if (client != null)
        {
            Log.Debug("Registering new handler of connection status changes for IoTHubConnector.");
            client.SetConnectionStatusChangesHandler((status, reason) =>
            {
                Log.Info(string.Format("IoT Hub connection status Changed Status: {0} Reason: {1}", status, reason));
                // Any other ConnectionStatus value leaves Status unchanged, but the action is
                // still called with the current value.
                switch (status)
                {
                    case ConnectionStatus.Connected:
                        Status = IoTHubConnectorStatus.Connected;
                        break;
                    case ConnectionStatus.Disconnected:
                        Status = IoTHubConnectorStatus.Disconnected;
                        break;
                    case ConnectionStatus.Disconnected_Retrying:
                        Status = IoTHubConnectorStatus.Connecting;
                        break;
                }
                if (_action != null)
                {
                    Log.Debug(string.Format("Handler calling action {0}.", _action));
                    _action(Status);
                    return;
                }
                Log.Warn("No action set in handler.");
            });
        }
    }

    private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(DotnetIoTHubConnector));

    /// <summary>
    /// Listeners run one after another, and only those whose key appears at the top level of the
    /// incoming patch are called.
    /// </summary>
    private async Task OnDesiredPropertiesUpdated(TwinCollection properties, object userContext)
    {
        Log.Debug("Desired properties have updated");
        // The loop walks a copy of the shared list, so a listener added or removed while it runs
        // does not disturb it.
        List<KeyValuePair<string, Func<Task>>> listeners;
        lock (_desiredPropertyValueChangeListeners)
        {
            listeners = _desiredPropertyValueChangeListeners.ToList();
        }
        foreach (KeyValuePair<string, Func<Task>> listener in listeners)
        {
            if (properties.Contains(listener.Key))
            {
                Log.Debug("Calling desired property update listener for property '" + listener.Key + "'");
                try
                {
                    await listener.Value().ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    Log.Error("Exception occured while executing property update listener for property '" + listener.Key + "'.", ex);
                    // A failing listener marks the connector Disconnected, so gated calls within
                    // the next minute are rejected until a status callback or reinitialize sets it
                    // back.
                    Status = IoTHubConnectorStatus.Disconnected;
                    Log.Info(string.Format("Setting IoTHubConnector status to {0}", Status));
                }
            }
        }
    }

    /// <summary>
    /// Runs the stored action on every Dispose call, with no guard against repeats.
    /// </summary>
    private class ActionDisposable : IDisposable
    {
        private readonly Action _action;

        public ActionDisposable(Action action)
        {
            _action = action;
        }

        public void Dispose()
        {
            _action();
        }
    }

    /// <summary>
    /// Sends debug messages through a logger named after this nested type.
    /// </summary>
    private class SemaphoreDebug
    {
        public static void LogDebug(string message)
        {
            Log.Debug(message);
        }

        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(SemaphoreDebug));
    }
}
