/*
 * Contract for a payment terminal: take, reserve, capture, annul or reverse payments, run
 * reconciliation, and query status. Each operation returns a Task of its own result type.
 */
using TORMEVEL.Integrations.Nets.Protocols.Results;
using System;
using System.Threading.Tasks;

namespace TORMEVEL.Integrations.Nets.Protocols
{
    /// <summary>
    /// Every async operation comes as a pair: one overload takes an explicit TimeSpan timeout and
    /// one does not.
    /// </summary>
    public interface IPaymentTerminal
    {
        string Vendor { get; }

        Task<PaymentResult> PaymentAsync(decimal amount);

        Task<PaymentResult> PaymentAsync(decimal amount, TimeSpan timeout);

        Task<PaymentReservationResult> ReservePaymentAsync(decimal amount);

        Task<PaymentReservationResult> ReservePaymentAsync(decimal amount, TimeSpan timeout);

        /// <summary>
        /// Follow-up operations identify the earlier payment by its transaction token string rather
        /// than by an amount.
        /// </summary>
        Task<PaymentAnnulmentResult> AnnulPaymentAsync(string transactionToken);

        Task<PaymentAnnulmentResult> AnnulPaymentAsync(string transactionToken, TimeSpan timeout);

        Task<PaymentReversalResult> ReversePaymentAsync(string transactionToken);

        Task<PaymentReversalResult> ReversePaymentAsync(string transactionToken, TimeSpan timeout);

        Task<PaymentCaptureResult> CapturePaymentAsync(string transactionToken);

        Task<PaymentCaptureResult> CapturePaymentAsync(string transactionToken, TimeSpan timeout);

        Task<ReconciliationResult> ManualReconciliationAsync();

        Task<ReconciliationResult> ManualReconciliationAsync(TimeSpan timeout);

        Task<TerminalStatus> UpdateStatusAsync();

        Task<TerminalStatus> UpdateStatusAsync(TimeSpan timeout);

        /// <summary>
        /// Synchronous, unlike the status update methods.
        /// </summary>
        TerminalStatus LastKnownStatus();

        void Close();
    }
}
