/*
 * Keeps one TCP connection to the payment terminal. ConnectAsync closes any previous connection,
 * connects, creates a new writer and subject, and starts ReadLoop, which reads length-prefixed
 * frames, turns each body into an envelope and pushes it to that subject. SendAsync writes one
 * frame through the current writer and requires IsConnected. The fields _client, _writer,
 * _messages and IsConnected are shared by these paths, and a read loop compares its own client
 * with _client to tell a local close from a broken link.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using TORMEVEL.Integrations.WestPay.Protocols.Epas.Framing;
using TORMEVEL.Integrations.WestPay.Protocols.Epas.Messaging;
using TORMEVEL.Integrations.WestPay.Protocols.Epas.Parsing;
using log4net;

namespace TORMEVEL.Integrations.WestPay.Protocols.Epas
{
    /// <summary>
    /// The TCP connection to the terminal. Every envelope read from it is pushed to all current
    /// subscribers (hot); zero-length keepalive frames are skipped. Each connection has its own
    /// stream, which completes when the connection closes (or errors when it breaks), so
    /// subscribers subscribe again after each connect.
    /// </summary>
    public class EpasTcpClient : IObservable<IEpasMessageEnvelope>
    {
        private readonly ILog _log = LogManager.GetLogger(typeof(EpasTcpClient));
        private readonly string _host;
        private readonly int _port;
        /// <summary>
        /// Subscribers that arrive before the first ConnectAsync attach to this initial subject,
        /// which ConnectAsync replaces, so they receive nothing from later connections.
        /// </summary>
        private Subject<IEpasMessageEnvelope> _messages = new Subject<IEpasMessageEnvelope>();
        private TcpClient _client;
        private IEpasStreamWriter _writer;

        public EpasTcpClient(string host, int port)
        {
            _host = host;
            _port = port;
        }

        public bool IsConnected { get; private set; }

        public async Task ConnectAsync()
        {
            // Closing first sets _client to null, so the old read loop sees that its client is no
            // longer current and completes its stream instead of erroring.
            Close();
            var client = new TcpClient();
            await client.ConnectAsync(_host, _port).ConfigureAwait(false);
            var stream = client.GetStream();
            var messages = new Subject<IEpasMessageEnvelope>();
            // The fields are set only after the connect succeeds; if it throws, _client stays null
            // and IsConnected stays false from Close.
            _client = client;
            _writer = new EpasStreamWriter(stream);
            _messages = messages;
            IsConnected = true;
            _log.Info($"Connected to terminal at {_host}:{_port}");
            // The loop receives its client and subject as arguments, so a later connect that
            // replaces the fields does not redirect it.
            _ = Task.Run(() => ReadLoop(new EpasStreamReader(stream), client, messages));
        }

        private async Task ReadLoop(IEpasStreamReader reader, TcpClient client, Subject<IEpasMessageEnvelope> messages)
        {
            try
            {
                while (true)
                {
                    var length = await reader.ReadHeaderAsync(CancellationToken.None).ConfigureAwait(false);
                    if (length == 0)
                        continue;

                    var envelope = EpasMessageFactory.Create(await reader.ReadBodyAsync(length, CancellationToken.None).ConfigureAwait(false));
                    if (envelope != null)
                        messages.OnNext(envelope);
                }
            }
            catch (Exception ex)
            {
                // An EndOfStreamException, or any exception after this client was closed or
                // replaced, completes the stream; any other exception on the current client is
                // passed to OnError.
                var closed = ex is EndOfStreamException || _client != client;
                _log.Info($"Terminal connection ended: {ex.GetType()} - {ex.Message}");
                // Only the current client's loop clears IsConnected, so an old loop that ends late
                // cannot mark a newer connection as down.
                if (_client == client)
                    IsConnected = false;
                client.Close();

                if (closed)
                    messages.OnCompleted();
                else
                    messages.OnError(ex);
            }
        }

        public async Task SendAsync(byte[] body, CancellationToken cancellationToken)
        {
            if (!IsConnected)
                throw new InvalidOperationException("Not connected to the terminal");

            try
            {
                await _writer.WriteHeaderAsync(body.Length, cancellationToken).ConfigureAwait(false);
                await _writer.WriteBodyAsync(body, cancellationToken).ConfigureAwait(false);
                await _writer.FlushAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception)
            {
                // A failed write marks the connection as down for later sends; the read loop is
                // not stopped here.
                IsConnected = false;
                throw;
            }
        }

        public void Close()
        {
            IsConnected = false;
            var client = _client;
            _client = null;
            client?.Close();
        }

        public IDisposable Subscribe(IObserver<IEpasMessageEnvelope> observer)
        {
            return _messages.Subscribe(observer);
        }
    }
}
