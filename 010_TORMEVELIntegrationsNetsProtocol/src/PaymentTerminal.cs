/*
 * Shared base for payment terminal vendors. Subclasses implement the timed payment, reservation,
 * annulment, capture, reversal, reconciliation and status operations. This base adds overloads
 * with default timeouts and keeps one TerminalStatus per terminal. Subclasses send commands
 * through Send, which queues them on a CommandScheduler and stamps each result with the vendor
 * name. SetStatusByResult and SetCardState change that single Status object, and LastKnownStatus
 * returns the same instance rather than a copy.
 */
using System;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using BBS.BAXI;
using TORMEVEL.Integrations.Nets.Protocols.Baxi;
using TORMEVEL.Integrations.Nets.Protocols.Baxi.Commands;
using TORMEVEL.Integrations.Nets.Protocols.Baxi.Messages;
using TORMEVEL.Integrations.Nets.Protocols.Results;
using log4net;
using PaymentResult = TORMEVEL.Integrations.Nets.Protocols.Results.PaymentResult;
using Timer = System.Threading.Timer;

namespace TORMEVEL.Integrations.Nets.Protocols
{
    public abstract class PaymentTerminal : IPaymentTerminal
    {
        private readonly ILog _log = LogManager.GetLogger(typeof(PaymentTerminal));
        /// <summary>
        /// Every command sent through Send goes through this one scheduler, created together with
        /// the terminal.
        /// </summary>
        private readonly CommandScheduler _commandScheduler;
        /// <summary>
        /// Guards changes to the card state, including the change made by the timer callback on a
        /// thread-pool thread. It is protected so subclasses can take the same lock.
        /// </summary>
        protected readonly object CardStatusLock = new object();
        /// <summary>
        /// Single instance that LastKnownStatus gives to callers. Its fields are changed in place,
        /// so holders of the reference see later updates.
        /// </summary>
        protected readonly TerminalStatus Status;
        /// <summary>
        /// Non-null only while a card is marked inserted and its two-minute automatic clear is
        /// still pending.
        /// </summary>
        private Timer _cardStateTimer;
        public abstract Task<PaymentResult> PaymentAsync(decimal amount, TimeSpan timeout);
        public abstract Task<ReconciliationResult> ManualReconciliationAsync(TimeSpan timeout);
        public abstract Task<TerminalStatus> UpdateStatusAsync(TimeSpan timeout);
        public string Vendor { get; }

        protected PaymentTerminal(string vendor)
        {
            Vendor = vendor;
            _commandScheduler = new CommandScheduler();
            Status = new TerminalStatus();
            Status.Vendor = Vendor;
        }

        /// <summary>
        /// Default timeouts: a payment waits up to 120 seconds, and every other operation up to 2
        /// minutes, which is the same length.
        /// </summary>
        public Task<PaymentResult> PaymentAsync(decimal amount)
        {
            return PaymentAsync(amount, TimeSpan.FromSeconds(120));
        }

        public Task<ReconciliationResult> ManualReconciliationAsync()
        {
            return ManualReconciliationAsync(TimeSpan.FromMinutes(2));
        }

        public virtual Task<TerminalStatus> UpdateStatusAsync()
        {
            return UpdateStatusAsync(TimeSpan.FromMinutes(2));
        }

        /// <summary>
        /// Does not capture the synchronization context, so the vendor stamping after the await may
        /// run on a pool thread.
        /// </summary>
        protected async Task<ICommandResult> Send(ICommand command)
        {
            var result = await _commandScheduler
                .EnqueueAsync(command)
                .ConfigureAwait(false);
            SetTerminalVendorResponseProperty(result);
            return result;
        }

        /// <summary>
        /// Any pending timer is disposed first, so an older timeout cannot clear a newer insertion.
        /// An insertion starts a one-shot timer (a period of -1 ms means it does not repeat) that
        /// calls SetCardState(false) after 2 minutes. That call disposes the timer and clears the
        /// flag. Example: a card inserted at t=0 and again at t=1 min has its first timer
        /// cancelled, and the flag clears at t=3 min.
        /// </summary>
        protected void SetCardState(bool isInserted)
        {
            lock (CardStatusLock)
            {
                if (_cardStateTimer != null)
                {
                    _log.Debug("Canceling card state timeout timer");
                    _cardStateTimer.Dispose();
                    _cardStateTimer = null;
                }
                
                Status.CardInserted = isInserted;

                if (isInserted)
                {
                    var timeout = TimeSpan.FromMinutes(2);
                    _log.Debug($"Starting card state timeout timer ({timeout})");
                    
                    _cardStateTimer = new Timer(t => SetCardState(false), null, timeout,
                        TimeSpan.FromMilliseconds(-1));
                }
            }
        }

        /// <summary>
        /// On failure both flags come from the error condition. For example, Timeout sets Offline
        /// but not FatalError, DeviceOut sets both, and InsertedCard sets neither. LastUpdated is
        /// stamped in local time in every case.
        /// </summary>
        protected void SetStatusByResult(ICommandResult result)
        {
            if (result.Success)
            {
                Status.Offline = false;
                Status.FatalError = false;
            }
            else
            {
                Status.Offline = result.Error.IsError();
                Status.FatalError = result.Error.IsFatal();
            }
            Status.LastUpdated = DateTime.Now;
        }

        public TerminalStatus LastKnownStatus()
        {
            return Status;
        }

        public virtual void Close()
        {
            _commandScheduler.Close();
        }

        public Task<PaymentReservationResult> ReservePaymentAsync(decimal amount)
        {
            return ReservePaymentAsync(amount, TimeSpan.FromMinutes(2));
        }

        public Task<PaymentAnnulmentResult> AnnulPaymentAsync(string transactionToken)
        {
            return AnnulPaymentAsync(transactionToken, TimeSpan.FromMinutes(2));
        }

        public Task<PaymentCaptureResult> CapturePaymentAsync(string transactionToken)
        {
            return CapturePaymentAsync(transactionToken, TimeSpan.FromMinutes(2));
        }
        
        public abstract Task<PaymentReservationResult> ReservePaymentAsync(decimal amount, TimeSpan timeout);

        public abstract Task<PaymentAnnulmentResult> AnnulPaymentAsync(string transactionToken, TimeSpan timeout);
        public abstract Task<PaymentCaptureResult> CapturePaymentAsync(string transactionToken, TimeSpan timeout);
        public abstract Task<PaymentReversalResult> ReversePaymentAsync(string transactionToken, TimeSpan timeout);

        /// <summary>
        /// Changes the passed result in place; Send calls this on every result it gets from the
        /// scheduler.
        /// </summary>
        protected void SetTerminalVendorResponseProperty(ICommandResult result)
        {
            result.TerminalVendor = Vendor;
        }

        public Task<PaymentReversalResult> ReversePaymentAsync(string transactionToken)
        {
            return ReversePaymentAsync(transactionToken, TimeSpan.FromMinutes(2));
        }
    }

    /// <summary>
    /// Serializable status record; only members marked DataMember are part of the contract. It
    /// starts with ServerConnection UNKNOWN, no fault, no card inserted, and Vendor null until
    /// PaymentTerminal sets it.
    /// </summary>
    [DataContract(Name = "TerminalStatus")]
    public class TerminalStatus
    {
        public TerminalStatus()
        {
            Offline = false;
            ServerConnection = ConnectionStatus.UNKNOWN;
            FatalError = false;
            // DateTime.Now already has local kind, so ToLocalTime returns the same value.
            LastUpdated = DateTime.Now.ToLocalTime();
        }
        [DataMember]
        public bool Offline { get; set; }
        [DataMember]
        public ConnectionStatus ServerConnection { get; set; }
        [DataMember]
        public bool CardInserted { get; set; }
        [DataMember]
        public bool FatalError { get; set; }
        [DataMember]
        public string Vendor { get; set; }
        [DataMember]
        public DateTime LastUpdated { get; set; }

        /// <summary>
        /// CardInserted and Vendor are left out of this text.
        /// </summary>
        public override string ToString()
        {
            return $"{GetType().Name} :: " +
                   $"Offline: {Offline} " +
                   $"FatalError: {FatalError} " +
                   $"ServerConnection: {ServerConnection} " +
                   $"LastUpdated: {LastUpdated} ";
        }

        [DataContract(Name = "ConnectionStatus")]
        public enum ConnectionStatus
        {
            [EnumMember]
            UNKNOWN,
        
            [EnumMember]
            ONLINE,
        
            [EnumMember]
            OFFLINE
        }
    }
}
