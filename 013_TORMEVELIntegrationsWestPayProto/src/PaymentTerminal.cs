/*
 * Base for vendor-specific payment terminals: the overloads without a timeout supply a two-minute
 * default and forward to abstract versions that subclasses implement. Subclasses pass commands to
 * Send, which routes every one through a single CommandScheduler so they run one at a time, then
 * stamps the vendor on the result. The shared TerminalStatus is updated from results by
 * SetStatusByResult and from card events by SetCardState, whose timer clears the card flag after
 * two minutes. Close stops the scheduler.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using TORMEVEL.Integrations.WestPay.Protocols.Results;
using log4net;

namespace TORMEVEL.Integrations.WestPay.Protocols
{
    public abstract class PaymentTerminal : IPaymentTerminal
    {
        private readonly ILog _log = LogManager.GetLogger(typeof(PaymentTerminal));

        private readonly CommandScheduler _commandScheduler;

        public string Vendor { get; }

        protected PaymentTerminal(string vendor)
        {
            Vendor = vendor;
            _commandScheduler = new CommandScheduler();

            Status = new TerminalStatus();
            Status.Vendor = Vendor;
        }

        public Task<PaymentResult> PaymentAsync(decimal amount)
        {
            // 120 seconds, the same two minutes the other overloads use.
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

        public abstract Task<PaymentResult> PaymentAsync(decimal amount, TimeSpan timeout);
        public abstract Task<ReconciliationResult> ManualReconciliationAsync(TimeSpan timeout);
        public abstract Task<TerminalStatus> UpdateStatusAsync(TimeSpan timeout);

        protected async Task<ICommandResult> Send(ICommand command)
        {
            // If the command throws, the exception propagates from this await and no vendor is set
            // on any result.
            var result = await _commandScheduler.EnqueueAsync(command).ConfigureAwait(false);
            
            SetTerminalVendorResponseProperty(result);

            return result;
        }

        /// <summary>
        /// Guards _cardStateTimer and CardInserted; it is protected so subclasses can take the same
        /// lock.
        /// </summary>
        protected readonly object CardStatusLock = new object();
        private Timer _cardStateTimer;
        protected readonly TerminalStatus Status;

        /// <summary>
        /// Example: SetCardState(true) at minute 0 starts a two-minute one-shot timer. A second
        /// SetCardState(true) at minute 1 disposes that timer and starts a fresh one, so
        /// CardInserted returns to false at minute 3 unless SetCardState(false) comes first.
        /// </summary>
        protected void SetCardState(bool isInserted)
        {
            lock (CardStatusLock)
            {
                if (_cardStateTimer != null)
                {
                    _log.Debug("Canceling card state timeout timer");

                    // Reset the timer
                    _cardStateTimer.Dispose();
                    _cardStateTimer = null;
                }

                Status.CardInserted = isInserted;

                if (isInserted)
                {
                    var timeout = TimeSpan.FromMinutes(2);

                    _log.Debug($"Starting card state timeout timer ({timeout})");

                    // A period of -1 milliseconds disables repeats, so the callback fires once; it
                    // runs on a thread-pool thread and re-enters this method, which takes the lock
                    // again and disposes this timer.
                    _cardStateTimer = new Timer(t =>
                    {
                        SetCardState(false);
                    }, null, timeout, TimeSpan.FromMilliseconds(-1));
                }
            }
        }

        protected void SetStatusByResult(ICommandResult result)
        {
            if (result.Success)
            {
                Status.Offline = false;
                Status.FatalError = false;
            }
            else
            {
                // Example: Timeout gives Offline true and FatalError false, while DeviceOut sets
                // both to true.
                Status.Offline = result.Error.IsError();
                Status.FatalError = result.Error.IsFatal();
            }

            Status.LastUpdated = DateTime.Now;
        }

        public TerminalStatus LastKnownStatus()
        {
            // Returns the live object rather than a snapshot, so callers see every later change
            // made by this class and its subclass.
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

        protected void SetTerminalVendorResponseProperty(ICommandResult result)
        {
            result.TerminalVendor = Vendor;
        }

        public Task<PaymentReversalResult> ReversePaymentAsync(string transactionToken)
        {
            return ReversePaymentAsync(transactionToken, TimeSpan.FromMinutes(2));
        }

        public abstract Task<PaymentReservationResult> ReservePaymentAsync(decimal amount, TimeSpan timeout);
        public abstract Task<PaymentAnnulmentResult> AnnulPaymentAsync(string transactionToken, TimeSpan timeout);
        public abstract Task<PaymentCaptureResult> CapturePaymentAsync(string transactionToken, TimeSpan timeout);
        public abstract Task<PaymentReversalResult> ReversePaymentAsync(string transactionToken, TimeSpan timeout);
    }
}
