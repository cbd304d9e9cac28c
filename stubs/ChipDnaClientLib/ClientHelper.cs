// Stands in for the ChipDNA ClientLib's ClientHelper: the client of the ChipDNA Server. It connects over TCP to
// the address and port it is given (on the first request, and again after a lost connection), sends each request
// and returns the server's Response, and raises the events the server pushes; ErrorEvent on a connection fault.
// Wire format (UTF-8, one JSON object per line):
//   request  {"Id":1,"Command":"StartTransaction","TerminalId":"..","ApiKey":"..","Parameters":[{"Key":"AMOUNT","Value":"250"},..]}
//   response {"Id":1,"Parameters":[..]}
//   event    {"Event":"TransactionUpdate","Parameters":[{"Key":"UPDATE","Value":"CardRequested"}]}
// An event's name is the name of the ClientHelper event without "Event". SSL host and API key connect the same way.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Zaltavex.ChipDna
{
    public class ClientHelper : IDisposable
    {
        private const int ResponseTimeoutMs = 60000;

        private readonly string terminalId;
        private readonly string address;
        private readonly int port;
        private readonly string apiKey;

        private readonly object requestLock = new object();
        private readonly BlockingCollection<Action> events = new BlockingCollection<Action>();
        private TcpClient connection;
        private StreamWriter writer;
        private int lastId;
        private TaskCompletionSource<Response> pending;
        private volatile bool disposed;

        public ClientHelper(string terminalId, string address, int port) : this(terminalId, address, port, null, null)
        {
        }

        public ClientHelper(string terminalId, string address, int port, string sslHost) : this(terminalId, address, port, sslHost, null)
        {
        }

        public ClientHelper(string address, int port, string sslHost, string apiKey) : this(null, address, port, sslHost, apiKey)
        {
        }

        public ClientHelper(string terminalId, string address, int port, string sslHost, string apiKey)
        {
            this.terminalId = terminalId;
            this.address = address;
            this.port = port;
            this.apiKey = apiKey;
            // Events are raised in order on one thread of their own, so a handler may send a request.
            new Thread(() =>
            {
                foreach (Action raise in events.GetConsumingEnumerable())
                    raise();
            }) { IsBackground = true, Name = "ChipDnaClientLib events" }.Start();
        }

        public event EventHandler<EventParameters> VoiceReferralEvent;
        public event EventHandler<EventParameters> DeferredAuthorizationEvent;
        public event EventHandler<EventParameters> TransactionFinishedEvent;
        public event EventHandler<EventParameters> TransactionUpdateEvent;
        public event EventHandler<EventParameters> CardNotificationEvent;
        public event EventHandler<EventParameters> CardDetailsEvent;
        public event EventHandler<EventParameters> TransactionPauseEvent;
        public event EventHandler<EventParameters> PaymentDeviceAvailabilityChangeEvent;
        public event EventHandler<EventParameters> TmsUpdateEvent;
        public event EventHandler<EventParameters> UpdateTransactionParametersFinishedEvent;
        public event EventHandler<EventParameters> SignatureVerificationRequestedEvent;
        public event EventHandler<EventParameters> SendPassThruCommandResponseEvent;
        public event EventHandler<EventParameters> OpenPassThruSessionResponseEvent;
        public event EventHandler<EventParameters> ConnectAndConfigureEvent;
        public event EventHandler<EventParameters> ConfigurationUpdateEvent;
        public event EventHandler<EventParameters> DccRateInformationEvent;
        public event EventHandler<EventParameters> RequestQueueRunCompletedEvent;
        public event EventHandler<ClientHelperErrorEventArgs> ErrorEvent;

        public Response StartTransaction(ParameterSet parameters) => Send(parameters);
        public Response ConfirmTransaction(ParameterSet parameters) => Send(parameters);
        public Response VoidTransaction(ParameterSet parameters) => Send(parameters);
        public Response TerminateTransaction(ParameterSet parameters) => Send(parameters);
        public Response UpdateTransactionParameters(ParameterSet parameters) => Send(parameters);
        public Response ContinueTransaction(ParameterSet parameters) => Send(parameters);
        public Response ContinueVoiceReferral(ParameterSet parameters) => Send(parameters);
        public Response ContinueDeferredAuthorization(ParameterSet parameters) => Send(parameters);
        public Response ContinueSignatureVerification(ParameterSet parameters) => Send(parameters);
        public Response LinkedRefundTransaction(ParameterSet parameters) => Send(parameters);
        public Response ReleaseCard(ParameterSet parameters) => Send(parameters);
        public Response GetStatus(ParameterSet parameters) => Send(parameters);
        public Response GetCardStatus(ParameterSet parameters) => Send(parameters);
        public Response GetCardDetails(ParameterSet parameters) => Send(parameters);
        public Response GetTransactionInformation(ParameterSet parameters) => Send(parameters);
        public Response GetMerchantData(ParameterSet parameters) => Send(parameters);
        public Response SetIdleMessage(ParameterSet parameters) => Send(parameters);
        public Response RequestTmsUpdate(ParameterSet parameters) => Send(parameters);
        public Response CustomCommand(ParameterSet parameters) => Send(parameters);
        public Response RunRequestQueue(ParameterSet parameters) => Send(parameters);
        public Response ConnectAndConfigure(ParameterSet parameters) => Send(parameters);
        public Response OpenPassThruSession(ParameterSet parameters) => Send(parameters);
        public Response ClosePassThruSession(ParameterSet parameters) => Send(parameters);
        public Response SendPassThruCommand(ParameterSet parameters) => Send(parameters);
        public Response GetVersion() => Send(null);

        private Response Send(ParameterSet parameters, [CallerMemberName] string command = null)
        {
            lock (requestLock)
            {
                if (disposed)
                    throw new ObjectDisposedException(nameof(ClientHelper));

                var reply = new TaskCompletionSource<Response>(TaskCreationOptions.RunContinuationsAsynchronously);
                var request = new WireMessage
                {
                    Id = ++lastId, Command = command, TerminalId = terminalId, ApiKey = apiKey,
                    Parameters = (parameters ?? new ParameterSet()).ToList()
                };
                pending = reply;
                try
                {
                    Connect();
                    writer.WriteLine(JsonConvert.SerializeObject(request, WireMessage.Settings));
                }
                catch (Exception e) when (e is IOException || e is ObjectDisposedException)
                {
                    Disconnect(connection);
                    throw new ClientException($"Unable to send {command} to the ChipDNA Server at {address}:{port}", e);
                }

                if (!reply.Task.Wait(ResponseTimeoutMs))
                    throw new ClientException($"No response to {command} from the ChipDNA Server within {ResponseTimeoutMs / 1000} s");
                return reply.Task.Result ?? throw new ClientException($"Connection to the ChipDNA Server lost during {command}");
            }
        }

        private void Connect()
        {
            if (connection != null)
                return;
            var client = new TcpClient();
            try
            {
                client.Connect(address, port);
            }
            catch (SocketException e)
            {
                client.Close();
                throw new ClientException($"Unable to connect to the ChipDNA Server at {address}:{port}", e);
            }
            connection = client;
            writer = new StreamWriter(client.GetStream(), new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
            new Thread(() => Receive(client)) { IsBackground = true, Name = "ChipDnaClientLib receiver" }.Start();
        }

        private void Receive(TcpClient client)
        {
            Exception fault = null;
            try
            {
                var reader = new StreamReader(client.GetStream(), Encoding.UTF8);
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    var message = JsonConvert.DeserializeObject<WireMessage>(line, WireMessage.Settings);
                    var parameters = message.Parameters ?? new List<Parameter>();
                    if (message.Event != null)
                        Post(() => RaiseEvent(message.Event, new EventParameters(parameters)));
                    else if (message.Id == lastId)
                        pending?.TrySetResult(new Response(parameters));
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is JsonException)
            {
                fault = e;
            }

            if (Disconnect(client) && !disposed)
            {
                var error = new ClientException($"Connection to the ChipDNA Server at {address}:{port} lost", fault);
                Post(() => ErrorEvent?.Invoke(this, new ClientHelperErrorEventArgs(error)));
            }
        }

        /// <summary>Closes the connection if it is still the current one; a pending request then fails.</summary>
        private bool Disconnect(TcpClient client)
        {
            if (client == null || Interlocked.CompareExchange(ref connection, null, client) != client)
                return false;
            client.Close();
            pending?.TrySetResult(null);
            return true;
        }

        private void Post(Action raise)
        {
            try
            {
                events.Add(raise);
            }
            catch (InvalidOperationException)
            {
                // Disposed: no more events.
            }
        }

        private void RaiseEvent(string name, EventParameters parameters)
        {
            EventHandler<EventParameters> handler;
            switch (name)
            {
                case "VoiceReferral": handler = VoiceReferralEvent; break;
                case "DeferredAuthorization": handler = DeferredAuthorizationEvent; break;
                case "TransactionFinished": handler = TransactionFinishedEvent; break;
                case "TransactionUpdate": handler = TransactionUpdateEvent; break;
                case "CardNotification": handler = CardNotificationEvent; break;
                case "CardDetails": handler = CardDetailsEvent; break;
                case "TransactionPause": handler = TransactionPauseEvent; break;
                case "PaymentDeviceAvailabilityChange": handler = PaymentDeviceAvailabilityChangeEvent; break;
                case "TmsUpdate": handler = TmsUpdateEvent; break;
                case "UpdateTransactionParametersFinished": handler = UpdateTransactionParametersFinishedEvent; break;
                case "SignatureVerificationRequested": handler = SignatureVerificationRequestedEvent; break;
                case "SendPassThruCommandResponse": handler = SendPassThruCommandResponseEvent; break;
                case "OpenPassThruSessionResponse": handler = OpenPassThruSessionResponseEvent; break;
                case "ConnectAndConfigure": handler = ConnectAndConfigureEvent; break;
                case "ConfigurationUpdate": handler = ConfigurationUpdateEvent; break;
                case "DccRateInformation": handler = DccRateInformationEvent; break;
                case "RequestQueueRunCompleted": handler = RequestQueueRunCompletedEvent; break;
                default: return;
            }
            handler?.Invoke(this, parameters);
        }

        public void Dispose()
        {
            disposed = true;
            events.CompleteAdding();
            Disconnect(connection);
        }

        private class WireMessage
        {
            internal static readonly JsonSerializerSettings Settings = new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore };

            public int Id { get; set; }
            public string Command { get; set; }
            public string Event { get; set; }
            public string TerminalId { get; set; }
            public string ApiKey { get; set; }
            public List<Parameter> Parameters { get; set; }
        }
    }
}
