// Stand-in for the Azure IoT device SDK's small types (Microsoft.Azure.Devices.Client): transport and
// connection enums, handler delegates, messages and method requests/responses, as the kiosk uses them.
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Azure.Devices.Shared;

namespace Microsoft.Azure.Devices.Client
{
    /// <summary>Accepted for the caller's choice; the stand-in always speaks its one TCP protocol.</summary>
    public enum TransportType { Amqp, Mqtt_WebSocket_Only, Http1 }

    public enum ConnectionStatus { Disconnected, Connected, Disconnected_Retrying, Disabled }

    public enum ConnectionStatusChangeReason { Connection_Ok, Communication_Error, Client_Close }

    public class ClientOptions { }

    public delegate Task DesiredPropertyUpdateCallback(TwinCollection desiredProperties, object userContext);

    public delegate Task<MethodResponse> MethodCallback(MethodRequest methodRequest, object userContext);

    public delegate void ConnectionStatusChangesHandler(ConnectionStatus status, ConnectionStatusChangeReason reason);

    /// <summary>A device-to-cloud message: body bytes plus application properties.</summary>
    public class Message
    {
        private readonly byte[] _body;

        public Message(byte[] byteArray) { _body = byteArray ?? new byte[0]; }

        public string MessageId { get; set; }
        public string CorrelationId { get; set; }
        public string UserId { get; set; }
        public IDictionary<string, string> Properties { get; } = new Dictionary<string, string>();

        public byte[] GetBytes() => _body;
    }

    /// <summary>A direct method call from the hub: its name and JSON payload.</summary>
    public class MethodRequest
    {
        public MethodRequest(string name, byte[] data)
        {
            Name = name;
            Data = data;
        }

        public string Name { get; }
        public byte[] Data { get; }
        public string DataAsJson => Data == null || Data.Length == 0 ? null : Encoding.UTF8.GetString(Data);
    }

    /// <summary>The device's answer to a direct method: a status code and an optional JSON body.</summary>
    public class MethodResponse
    {
        public MethodResponse(byte[] result, int status)
        {
            Result = result;
            Status = status;
        }

        public MethodResponse(int status) : this(null, status) { }

        public byte[] Result { get; }
        public int Status { get; }
        public string ResultAsJson => Result == null ? null : Encoding.UTF8.GetString(Result);
    }
}

namespace Microsoft.Azure.Devices.Client.Exceptions
{
    public class IotHubCommunicationException : Exception
    {
        public IotHubCommunicationException(string message) : base(message) { }
    }
}
