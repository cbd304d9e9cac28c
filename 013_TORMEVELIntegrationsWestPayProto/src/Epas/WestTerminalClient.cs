/*
 * Client for one payment terminal over TCP. Requests are put on a queue, and one background loop
 * sends them in order. Before sending, that loop connects and logs in if the connection is down. A
 * second loop puts an empty keepalive on the same queue every two seconds, so a dropped connection
 * is reopened soon even when idle. Each SendAsync resolves, once the write succeeds, to a stream
 * of inbound messages filtered by the request's ServiceID. Disposing cancels both loops through
 * one shared token and closes the socket.
 */
using System;
using System.Collections.Concurrent;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Security.Authentication;
using System.Threading;
using System.Threading.Tasks;
using TORMEVEL.Integrations.WestPay.Protocols.Epas.Messaging;
using TORMEVEL.Integrations.WestPay.Protocols.Epas.Messaging.Requests;
using log4net;

namespace TORMEVEL.Integrations.WestPay.Protocols.Epas
{
    public class WestTerminalClient : IObservable<IEpasMessageEnvelope>, IDisposable
    {
        private readonly ILog _log = LogManager.GetLogger(typeof(WestTerminalClient));
        private readonly EpasMessageFactory _messageFactory;
        private readonly EpasTcpClient _tcpClient;
        /// <summary>
        /// Each entry pairs an outgoing envelope (null for a keepalive) with the completion source
        /// that SendMessageTask resolves after writing it.
        /// </summary>
        private readonly BlockingCollection<Tuple<IEpasMessageEnvelope, TaskCompletionSource<IObservable<IEpasMessageEnvelope>>>> _messageQueue;

        /// <summary>
        /// Runs after every successful TCP connect, before the login request is sent, including on
        /// reconnects.
        /// </summary>
        private Action _actionOnConnected;
        private readonly CancellationTokenSource _backgroundTasksCancellationSource;
        private readonly CancellationToken _backgroundTasksCancellationToken;

        /// <summary>
        /// The retry loop in ConnectAndLoginAsync rethrows on the third failure, so at most three
        /// attempts are made per call.
        /// </summary>
        private const int MaxConnectAttempts = 3;

        private readonly Task _connectionKeepAliveTask;
        private readonly Task _messageSendingTask;
        private bool _disposedValue;
        private readonly WestPaymentTerminalConfiguration _configuration;

        public WestTerminalClient(EpasMessageFactory messageFactory, WestPaymentTerminalConfiguration configuration)
        {
            _configuration = configuration;
            // TerminalAddress must be "host:port"; without a colon terminal[1] throws
            // IndexOutOfRangeException, and a non-numeric port makes int.Parse throw
            // FormatException.
            var terminal = _configuration.TerminalAddress.Split(':');
            _tcpClient = new EpasTcpClient(terminal[0], int.Parse(terminal[1]));
            _messageFactory = messageFactory;
            _messageQueue = new BlockingCollection<Tuple<IEpasMessageEnvelope, TaskCompletionSource<IObservable<IEpasMessageEnvelope>>>>(new ConcurrentQueue<Tuple<IEpasMessageEnvelope, TaskCompletionSource<IObservable<IEpasMessageEnvelope>>>>());
            _backgroundTasksCancellationSource = new CancellationTokenSource();
            _backgroundTasksCancellationToken = _backgroundTasksCancellationSource.Token;
            // Both loops start here; the keepalive enqueues at once, so the first connect and
            // login usually happen on the send loop shortly after construction.
            _connectionKeepAliveTask = Task.Run(KeepaliveBackgroundTask, _backgroundTasksCancellationToken);
            _messageSendingTask = Task.Run(SendMessageTask, _backgroundTasksCancellationToken);
        }

        public void OnConnected(Action onConnectedAction)
        {
            _actionOnConnected = onConnectedAction;
        }

        /// <summary>
        /// Observers receive every message the TCP client produces, not only replies to this
        /// client's requests.
        /// </summary>
        public IDisposable Subscribe(IObserver<IEpasMessageEnvelope> observer)
        {
            return _tcpClient.Subscribe(observer);
        }

        private async Task ConnectAndLoginAsync()
        {
            // Trace: attems starts at 3; the post-decrement leaves 2, 1, 0 during attempts one to
            // three, logged as 1/3, 2/3, 3/3; a failure with attems at 0 rethrows.
            var attems = MaxConnectAttempts;
            while (!_tcpClient.IsConnected && attems-- >= 0)
            {
                _log.Debug($"Connecting to terminal (Attempt {MaxConnectAttempts - attems}/{MaxConnectAttempts})...");

                try
                {
                    await _tcpClient.ConnectAsync().ConfigureAwait(false);
                    _log.Debug("Terminal connected, invoking OnConnected action...");
                    _actionOnConnected?.Invoke();
                    _log.Debug("OnConnected action completed, setting up response stream");

                    // The replay is connected before the login is sent, so a response that arrives
                    // before the filters below subscribe is buffered and not lost.
                    var responseStream = _tcpClient.Replay();
                    var responseSubscription = responseStream.Connect();
                    IDisposable dtrSubscription = null;
                    var message = _messageFactory.CreateFromRequest(new LoginRequest(_configuration.Ppl, _configuration.Spdh, _configuration.CultureCode, "ECTS2PS001"));

                    try
                    {
                        _log.Debug("Sending login request");
                        await _tcpClient.SendAsync(message.Encode(), _backgroundTasksCancellationToken).ConfigureAwait(false);

                        var timeout = TimeSpan.FromMinutes(2);
                        var deadline = DateTimeOffset.Now.Add(timeout);
                        _log.Debug($"Login request was sent, awaiting response (timeout {timeout})");

                        var dtrSignaled = false;
                        // An "Initialised" event notification sets dtrSignaled and, through
                        // TakeUntil below, also stops the first wait early.
                        var initialisedEvents = responseStream.WithBodyOfType<EventNotificationType>().Where(ev => ev.EventToNotify == "Initialised");
                        dtrSubscription = initialisedEvents.Subscribe(ev => { dtrSignaled = true; });

                        // Yields the first login response; Timeout raises TimeoutException at the
                        // two-minute deadline, while an Initialised event completes the sequence
                        // so FirstOrDefaultAsync returns null.
                        var firstLoginResponseTask = responseStream.WithBodyOfType<LoginResponseType>().Timeout(deadline).TakeUntil(initialisedEvents).FirstOrDefaultAsync();
                        var firstLoginResponse = await firstLoginResponseTask;

                        // After Initialised the terminal gets ten more seconds;
                        // TakeUntil(deadline) completes without error, so a missing response gives
                        // null and only a warning.
                        if (dtrSignaled)
                        {
                            timeout = TimeSpan.FromSeconds(10);
                            deadline = DateTimeOffset.Now.Add(timeout);
                            _log.Debug($"DTR signaled, awaiting login response for another timeout {timeout.Seconds} seconds...");
                            firstLoginResponseTask = responseStream.WithBodyOfType<LoginResponseType>().TakeUntil(deadline).FirstOrDefaultAsync();
                            firstLoginResponse = await firstLoginResponseTask;

                            if(firstLoginResponse == null)
                                _log.Warn("No login response message received which seems to be expected when parameters has been updated");

                            // Only a received response whose Result is not exactly "Success"
                            // counts as a login failure here.
                            if (firstLoginResponse != null && firstLoginResponse.Response?.Result != "Success")
                                throw new AuthenticationException("Login failed due to " + firstLoginResponse.Response?.ErrorCondition + ", " + firstLoginResponse.Response?.AdditionalResponse);
                        }
                        else if (firstLoginResponse.Response?.Result != "Success")
                        {
                            throw new AuthenticationException("Login failed due to " + firstLoginResponse.Response?.ErrorCondition + ", " + firstLoginResponse.Response?.AdditionalResponse);
                        }

                        _log.Info("Login procedure succeeded");
                    }
                    finally
                    {
                        // Disposing both subscriptions stops the replay from buffering further
                        // traffic once login is settled.
                        dtrSubscription?.Dispose();
                        responseSubscription?.Dispose();
                    }
                }
                catch (Exception ex)
                {
                    // Closing makes IsConnected false, so the while loop tries again, or the next
                    // send starts a fresh connect.
                    _tcpClient.Close();
                    _log.Warn($"Failed to connect to terminal. {ex.GetType()} - {ex.Message}", ex);

                    if (attems == 0)
                        throw;
                }
            }
        }

        /// <summary>
        /// The returned task completes after the message is written, not when the terminal replies;
        /// after disposal the cancelled token makes Add throw OperationCanceledException.
        /// </summary>
        public Task<IObservable<IEpasMessageEnvelope>> SendAsync(IEpasMessageEnvelope message)
        {
            if(message != null)
                _log.Debug($"Adding {message.MessageHeader?.MessageCategory} request to send queue");

            var tcs = new TaskCompletionSource<IObservable<IEpasMessageEnvelope>>();
            _messageQueue.Add(new Tuple<IEpasMessageEnvelope, TaskCompletionSource<IObservable<IEpasMessageEnvelope>>>(message, tcs), _backgroundTasksCancellationToken);
            return tcs.Task;
        }

        private async Task SendMessageTask()
        {
            try
            {
                _log.Info("SendMessageTask started...");

                while (true)
                {
                    (var request, TaskCompletionSource<IObservable<IEpasMessageEnvelope>> taskCompletionSource) = _messageQueue.Take(_backgroundTasksCancellationToken);

                    if (request != null)
                        _log.Debug("Dequeued " + request.MessageHeader?.MessageCategory + " request from send queue");

                    // An entry taken after cancellation is not sent.
                    if (!_backgroundTasksCancellationToken.IsCancellationRequested)
                    {
                        try
                        {
                            // Connecting here means every queued send, keepalives included,
                            // reconnects and logs in again after a dropped connection.
                            if (!_tcpClient.IsConnected)
                            {
                                _log.Debug("Terminal not connected, connecting...");
                                await ConnectAndLoginAsync().ConfigureAwait(false);
                            }

                            // The correlation filter is built before sending, so a reply that
                            // arrives right after the write is still captured. For a request the
                            // replay is connected at once, so replies are buffered before anyone
                            // subscribes; RefCount ends it when the last subscriber leaves.
                            var replay = _tcpClient.WithCorrelationId(request?.MessageHeader?.ServiceID).Replay();
                            if (request != null)
                                replay.Connect();
                            IObservable<IEpasMessageEnvelope> response = replay.RefCount();
                            // A null entry writes zero bytes, which is how the keepalive reaches
                            // the socket.
                            byte[] encodedRequest = request != null ? request.Encode() : new byte[0];
                            await _tcpClient.SendAsync(encodedRequest, _backgroundTasksCancellationToken).ConfigureAwait(false);

                            // The caller gets the ServiceID-filtered stream; for a keepalive it is
                            // filtered by a null ServiceID and its replay is not connected.
                            taskCompletionSource.SetResult(response);
                        }
                        catch (Exception ex)
                        {
                            // Any connect, login or write failure is passed to the caller wrapped
                            // with the original as inner exception, and the loop goes on with the
                            // next entry.
                            taskCompletionSource.SetException(new InvalidOperationException("Bad terminal state", ex));
                        }
                    }

                    _backgroundTasksCancellationToken.ThrowIfCancellationRequested();
                }
            }
            finally
            {
                _log.Info("SendMessageTask has ended");
            }
        }

        /// <summary>
        /// Every two seconds a keepalive is queued and awaited, so keepalives never pile up faster
        /// than the send loop handles them.
        /// </summary>
        private async Task KeepaliveBackgroundTask()
        {
            try
            {
                _log.Info("Starting keepalive background task...");
                var i = 0;

                while (true)
                {
                    _backgroundTasksCancellationToken.ThrowIfCancellationRequested();
                    // i runs 1 through 29 and then 0, so the "running" message is logged once
                    // every 30 rounds, about once a minute.
                    i = (i + 1) % 30;

                    if (i == 0)
                    {
                        _log.Debug("Keepalive task is running...");
                    }

                    try
                    {
                        // Failures are logged and the loop keeps going, so a lost terminal is
                        // retried through ConnectAndLoginAsync about every two seconds.
                        await SendAsync(null).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        _log.Warn("Failed to send keepalive due to exception", ex);
                    }
                    // The token makes the delay throw TaskCanceledException on disposal, which
                    // ends the loop through the finally block.
                    await Task.Delay(2000, _backgroundTasksCancellationToken).ConfigureAwait(false);
                }
            }
            finally
            {
                _log.Info("Keepalive background task has ended");
            }
        }

        public void Close()
        {
            Dispose(true);
        }

        /// <summary>
        /// Runs its body only once; _disposedValue is set in finally, so a throw from Cancel or
        /// Close still marks the client disposed. The background tasks are cancelled but not
        /// awaited.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposedValue)
            {
                try
                {
                    if (disposing)
                    {
                        if (_backgroundTasksCancellationSource != null && !_backgroundTasksCancellationSource.IsCancellationRequested)
                        {
                            _log.Debug("Cancelling background tasks...");
                            _backgroundTasksCancellationSource.Cancel();
                        }
                        _tcpClient.Close();
                    }
                }
                finally
                {
                    _disposedValue = true;
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
    }
}
