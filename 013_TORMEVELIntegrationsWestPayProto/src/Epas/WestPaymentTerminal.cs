/*
 * Drives a payment terminal over an Epas message client. Each public operation builds a request,
 * wraps it with the client and factory in a command, awaits it through the base class's Send, and
 * casts the result to the expected type. The constructor hands RegisterSubscribers to the client's
 * OnConnected hook. That method keeps one subscription that logs every incoming envelope and
 * routes event notifications into handlers that update the shared Status flags. Transaction
 * timestamps may be replaced with the current UTC time by configuration, and payment results also
 * get their card issuer remapped. Close disposes the subscription before closing the client and
 * then the base terminal.
 */
using System;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using TORMEVEL.Integrations.WestPay.Protocols.Epas.Framing;
using TORMEVEL.Integrations.WestPay.Protocols.Epas.Messaging;
using TORMEVEL.Integrations.WestPay.Protocols.Epas.Messaging.Commands;
using TORMEVEL.Integrations.WestPay.Protocols.Epas.Messaging.Requests;
using TORMEVEL.Integrations.WestPay.Protocols.Epas.Parsing;
using TORMEVEL.Integrations.WestPay.Protocols.Results;
using log4net;
using Newtonsoft.Json;

namespace TORMEVEL.Integrations.WestPay.Protocols.Epas
{
    public class WestPaymentTerminal : PaymentTerminal, IPaymentTerminal, IWestPaymentTerminal
    {
        private readonly WestTerminalClient _messageClient;
        /// <summary>
        /// Holds the current notification subscription. It is replaced each time
        /// RegisterSubscribers runs and disposed in Close.
        /// </summary>
        private IDisposable _eventSubscriber;
        private readonly IEpasMessageFactory _messageFactory;
        private readonly WestPaymentTerminalConfiguration _configuration;

        private readonly ILog _log = LogManager.GetLogger(typeof(WestPaymentTerminal));

        /// <summary>
        /// Base contructor
        /// </summary>
        /// <param name="messageClient"><see cref="MessageClient"/> implementation</param>
        /// <param name="messageFactory">Factory for producing <see cref="IEpasMessageEnvelope"/></param>
        /// <param name="configuration">Terminal configuration</param>
        public WestPaymentTerminal(WestTerminalClient messageClient, IEpasMessageFactory messageFactory, WestPaymentTerminalConfiguration configuration)
            : base("West")
        {
            _log.InfoFormat("Creating new instance of {0} v{1}...", GetType().Name, System.Reflection.Assembly.GetExecutingAssembly().GetName().Version);
            _messageClient = messageClient;
            _messageFactory = messageFactory;
            // RegisterSubscribers is passed as a callback rather than called, so subscribing waits
            // until the client invokes it. It may be invoked more than once, which is why it
            // disposes any previous subscription first.
            _messageClient.OnConnected(RegisterSubscribers);
            _configuration = configuration;
        }

        private void RegisterSubscribers()
        {
            // Disposing the old subscription first keeps a single pipeline active. Without it,
            // each repeated call would add another subscriber, and every notification would be
            // handled more than once.
            _eventSubscriber?.Dispose();
            
            // Every envelope goes through the logging side effect before filtering, so non-event
            // traffic is logged too. Only envelopes whose body is EventNotificationType reach
            // HandleNotification. Errors and completion of the client stream go to HandleError and
            // HandleCompleted, and both mark the terminal offline.
            _eventSubscriber = _messageClient
                .Do(LogEpasMessage)
                .WithBodyOfType<EventNotificationType>()
                .Subscribe(HandleNotification, HandleError, HandleCompleted);
        }

        private void LogEpasMessage(IEpasMessageEnvelope message)
        {
            // Log all epas traffic with least verbosity
            _log.Debug($"Epas message {message?.Item?.GetType()} - {JsonConvert.SerializeObject(message, new JsonSerializerSettings() { NullValueHandling = NullValueHandling.Ignore })}");
        }

        /// <summary>
        /// Notification messages hanlder
        /// </summary>
        /// <param name="ev">Notification message</param>
        public void HandleNotification(EventNotificationType ev)
        {
            _log.Debug($"Event {ev.EventToNotify} occured {ev.TimeStamp}, {ev.EventDetails}  (Requires maintenance? {(ev.MaintenanceRequiredFlag ? "Yes" : "No")})");

            // Handle maintenance etc

            if (ev.MaintenanceRequiredFlag)
            {
                _log.Fatal("Terminal requires maintenance");
                Status.Offline = true;
                Status.FatalError = true;
            }

            // Special events:
            // CardInserted
            // CardRemoved
            // BeginMaintenance
            // EndMaintenance
            // OutOfOrder
            // Shutdown
            // Initialised

            if (ev.EventToNotify == "CardInserted")
            {
                // Card presence is tracked by the base class. Only these two events change it.
                SetCardState(true);
            }
            else if (ev.EventToNotify == "CardRemoved")
            {
                SetCardState(false);
            }
            else if (ev.EventToNotify == "BeginMaintenance")
            {
                _log.Warn("Terminal is offline due to maintenance");
                Status.Offline = true;
            }
            else if (ev.EventToNotify == "EndMaintenance")
            {
                _log.Debug("Terminal is back online since maintenance has ended");
                // Only Offline is cleared here. If the same notification carried the maintenance
                // flag, FatalError stays true while Offline ends up false, because this branch
                // runs after the flag check.
                Status.Offline = false;
            }
            else if (ev.EventToNotify == "Shutdown")
            {
                _log.Error("Terminal is shutting down");
                Status.Offline = true;
                Status.FatalError = true;
            }
            else if (ev.EventToNotify == "Initialised")
            {
                // Initialised is the only event that clears FatalError. This includes a FatalError
                // left by Shutdown.
                Status.Offline = false;
                Status.FatalError = false;
            }
            else if (ev.EventToNotify == "OutOfOrder")
            {
                _log.Error($"Terminal is out of order");
                Status.Offline = true;
            }
            else
            {
                // Event names are compared with case-sensitive string equality. Any other name,
                // including a differently cased one, ends here without touching LastUpdated.
                return;
            }

            // LastUpdated uses local time, unlike the transaction timestamps, which are produced
            // in UTC.
            Status.LastUpdated = DateTime.Now;
        }

        /// <summary>
        /// On close hanlder
        /// </summary>
        public void HandleCompleted()
        {
            _log.Info("Connection to terminal has been closed. Terminal will be reported as \"Offline\" until connection is reestablished");
            // In this class, Offline is set back to false only by the EndMaintenance and
            // Initialised branches of HandleNotification.
            Status.Offline = true;
            Status.LastUpdated = DateTime.Now;
        }

        /// <summary>
        /// On error hanlder
        /// </summary>
        /// <param name="e">Error</param>
        public void HandleError(Exception e)
        {
            // The exception is passed to the logger as well as formatted into the message, so its
            // stack trace is kept.
            _log.Warn($"Terminal client has raised an exception of type {e.GetType()} - {e.Message}. Terminal will be reported as \"Offline\" until issue is resolved", e);
            Status.Offline = true;
            Status.LastUpdated = DateTime.Now;
        }

        /// <summary>
        /// See <see cref="IPaymentTerminal.PaymentAsync(decimal, TimeSpan)"/>
        /// </summary>
        public async override Task<PaymentResult> PaymentAsync(decimal amount, TimeSpan timeout)
        {
            // The amount is passed through unchanged. The currency always comes from
            // configuration.
            var request = new PaymentRequest(amount, _configuration.Currency);
            var command = new PaymentCommand(_messageClient, _messageFactory, request, timeout);
            // The cast relies on Send returning the result type matching the command. Any other
            // type would throw InvalidCastException, and the same holds for every operation below.
            var result = (PaymentResult)await Send(command).ConfigureAwait(false);

            // Payment results are converted to local time after the optional override, unlike the
            // other results, which stay in UTC. A missing timestamp from the terminal is left
            // unset.
            if (result.Timestamp.HasValue)
                result.Timestamp = MaybeOverrideTransactionTimestamp(result.Timestamp.Value).ToLocalTime();

            // CardInfo can be absent, for instance on a declined payment. The issuer is remapped
            // only when it is present.
            if (result.CardInfo != null)
                result.CardInfo.Issuer = _configuration.CardIssuerMapper.Transform(result.CardInfo.Issuer);

            return result;
        }

        /// <summary>
        /// See <see cref="IPaymentTerminal.ReservePaymentAsync(decimal, TimeSpan)"/>
        /// </summary>
        public async override Task<PaymentReservationResult> ReservePaymentAsync(decimal amount, TimeSpan timeout)
        {
            var request = new PaymentReservationRequest(amount, _configuration.Currency);
            var command = new PaymentReservationCommand(_messageClient, _messageFactory, request, timeout);
            var result = (PaymentReservationResult)await Send(command).ConfigureAwait(false);

            // UtcTimestamp is not nullable, so when overriding is configured it is always
            // replaced, and the value stays in UTC.
            result.UtcTimestamp = MaybeOverrideTransactionTimestamp(result.UtcTimestamp);

            return result;
        }

        /// <summary>
        /// See <see cref="IPaymentTerminal.AnnulPaymentAsync(string, TimeSpan)"/>
        /// </summary>
        public async override Task<PaymentAnnulmentResult> AnnulPaymentAsync(string transactionToken, TimeSpan timeout)
        {
            var request = new PaymentAnnulmentRequest(transactionToken);
            var command = new PaymentAnnulmentCommand(_messageClient, _messageFactory, request, timeout);
            var result = (PaymentAnnulmentResult)await Send(command).ConfigureAwait(false);

            result.UtcTimestamp = MaybeOverrideTransactionTimestamp(result.UtcTimestamp);

            return result;
        }


        /// <summary>
        /// See <see cref="IPaymentTerminal.CapturePaymentAsync(string, TimeSpan)"/>
        /// </summary>
        public async override Task<PaymentCaptureResult> CapturePaymentAsync(string transactionToken, TimeSpan timeout)
        {
            var request = new PaymentCaptureRequest(transactionToken);
            var command = new PaymentCaptureCommand(_messageClient, _messageFactory, request, timeout);
            var result = (PaymentCaptureResult)await Send(command).ConfigureAwait(false);

            result.UtcTimestamp = MaybeOverrideTransactionTimestamp(result.UtcTimestamp);

            return result;
        }

        /// <summary>
        /// See <see cref="IPaymentTerminal.ManualReconciliationAsync(TimeSpan)"/>
        /// </summary>
        public async override Task<ReconciliationResult> ManualReconciliationAsync(TimeSpan timeout)
        {
            var request = new ReconciliationRequest();
            var command = new ReconciliationCommand(_messageClient, _messageFactory, request, timeout);
            var result = (ReconciliationResult)await Send(command).ConfigureAwait(false);

            // Reconciliation results carry no timestamp adjustment.
            return result;
        }

        /// <summary>
        /// See <see cref="IPaymentTerminal.UpdateStatusAsync(TimeSpan)"/>
        /// </summary>
        public async override Task<TerminalStatus> UpdateStatusAsync(TimeSpan timeout)
        {
            // Status is refreshed by sending a login request built from configuration values.
            var request = new LoginRequest(
                ppl: _configuration.Ppl,
                sphd: _configuration.Spdh,
                cultureCode: _configuration.CultureCode,
                certificationCode: "ECTS2PS001" // This field is used to send the version
                );
            var command = new StatusUpdateCommand(_messageClient, _messageFactory, request, timeout);
            var result = (StatusResult)await Send(command).ConfigureAwait(false);

            // The raw StatusResult is applied to the base class's state. The caller gets the base
            // snapshot rather than the result itself.
            SetStatusByResult(result);
            return LastKnownStatus();
        }

        /// <summary>
        /// Close terminal
        /// </summary>
        public override void Close()
        {
            _log.Info("Payment terminal shutting down");
            // The subscription is disposed before the client is closed. Any completion or error
            // the client raises while closing then no longer reaches HandleCompleted or
            // HandleError, which would otherwise log and mark the terminal offline.
            _eventSubscriber?.Dispose();
            _messageClient?.Close();
            base.Close();
            _log.Debug("Payment terminal has been shutdown");
        }

        /// <summary>
        /// Update parameters from TMS
        /// </summary>
        /// <param name="timeout">Max timeout before throwning an exception</param>
        public async Task<StatusResult> UpdateParameters(TimeSpan timeout)
        {
            // These admin operations pass the service value straight to AdminCommand. SetLogLevel
            // instead builds an AdminRequest explicitly.
            var command = new AdminCommand(_messageClient, _messageFactory, Messaging.Requests.AdminRequest.AdminService.UpdateParameters, timeout);
            return (StatusResult)await Send(command).ConfigureAwait(false);
        }

        /// <summary>
        /// Extract log files
        /// </summary>
        /// <param name="timeout">Max timeout before throwning an exception</param>
        public async Task<StatusResult> ExtractLogFiles(TimeSpan timeout)
        {
            var command = new AdminCommand(_messageClient, _messageFactory, Messaging.Requests.AdminRequest.AdminService.ExtractLogFiles, timeout);
            return (StatusResult)await Send(command).ConfigureAwait(false);
        }

        /// <summary>
        /// Set log level for terminal
        /// </summary>
        /// <param name="logLevel">Number between 0 to 6 matching Normal to Detailed</param>
        /// <param name="timeout">Max timeout before throwning an exception</param>
        public async Task<StatusResult> SetLogLevel(int logLevel, TimeSpan timeout)
        {
            // The enum member is found by name. For example, logLevel 3 becomes "LogLevel_3". A
            // value with no matching member, such as 7 or -1, makes Enum.Parse throw
            // ArgumentException before anything is sent.
            var service = (Messaging.Requests.AdminRequest.AdminService)Enum.Parse(typeof(Messaging.Requests.AdminRequest.AdminService), $"LogLevel_{logLevel}");
            var request = new Messaging.Requests.AdminRequest(service);
            var command = new AdminCommand(_messageClient, _messageFactory, request, timeout);
            return (StatusResult)await Send(command).ConfigureAwait(false);
        }

        /// <summary>
        /// See <see cref="IPaymentTerminal.ReversePaymentAsync(string, TimeSpan)"/>
        /// </summary>
        public async override Task<PaymentReversalResult> ReversePaymentAsync(string transactionToken, TimeSpan timeout)
        {
            var request = new PaymentReversalRequest(transactionToken);
            var command = new PaymentReversalCommand(_messageClient, _messageFactory, request, timeout);
            var result = (PaymentReversalResult)await Send(command).ConfigureAwait(false);

            // Reversal follows the same UTC override rule as reservation, annulment and capture.
            result.UtcTimestamp = MaybeOverrideTransactionTimestamp(result.UtcTimestamp);

            return result;
        }

        /// <summary>
        /// Override transaction timestamp if configured
        /// </summary>
        private DateTime MaybeOverrideTransactionTimestamp(DateTime timestamp)
        {
            // Without the override, the terminal's own timestamp is returned unchanged, including
            // its DateTimeKind.
            var timestampToUse = timestamp;

            // Override timestamp if configured
            if (_configuration.OverrideTransactionTimestamp)
            {
                var currentUtc = DateTime.UtcNow;

                // The round-trip "o" format logs both values with their full precision and kind,
                // so the replaced value stays traceable. The replaced value is kept only in this
                // debug line.
                _log.Debug($"Overriding transaction timestamp with current time UTC, {timestamp.ToString("o")} => {currentUtc.ToString("o")}");

                timestampToUse = currentUtc;
            }

            return timestampToUse;
        }
    }
}
