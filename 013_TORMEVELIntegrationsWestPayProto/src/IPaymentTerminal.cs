using System;
using System.Threading.Tasks;
using TORMEVEL.Integrations.WestPay.Protocols.Results;

namespace TORMEVEL.Integrations.WestPay.Protocols
{
    /// <summary>
    /// Each operation has an overload that uses the service default timeout and an overload that
    /// takes an explicit timeout.
    /// </summary>
    public interface IPaymentTerminal
    {
        /// <summary>
        /// The Vendor of the payment terminal integration.
        /// </summary>
        public string Vendor { get; }

        /// <summary>
        /// Executes a sale transaction with the specified amount.
        /// </summary>
        /// <param name="amount">The transaction amount.</param>
        /// <returns>A task that represents the asynchronous operation.</returns>
        /// <remarks>The timeout of this operation will be the default timeout of the service.</remarks>
        Task<PaymentResult> PaymentAsync(decimal amount);

        /// <summary>
        /// Executes a sale transaction with the specified amount and timeout.
        /// </summary>
        /// <param name="amount">The transaction amount.</param>
        /// <param name="timeout">A timeout to custom apply to this operation.</param>
        /// <returns>A task that represents the asynchronous operation.</returns>
        Task<PaymentResult> PaymentAsync(decimal amount, TimeSpan timeout);

        /// <summary>
        /// Reserves an amount on a customers bank account.
        /// </summary>
        /// <param name="amount">The amount to reserve.</param>
        /// <returns>A task that represents the asynchronous operation.</returns>
        /// <remarks>The timeout of this operation will be the default timeout of the service.</remarks>
        Task<PaymentReservationResult> ReservePaymentAsync(decimal amount);

        /// <summary>
        /// Reserves an amount on a customers bank account.
        /// </summary>
        /// <param name="amount">The amount to reserve.</param>
        /// <param name="timeout">A timeout to custom apply to this operation.</param>
        /// <returns>A task that represents the asynchronous operation.</returns>
        Task<PaymentReservationResult> ReservePaymentAsync(decimal amount, TimeSpan timeout);
        
        /// <summary>
        /// Annuls a payment transaction.
        /// </summary>
        /// <param name="transactionToken">The payment transaction token.</param>
        /// <returns>A task that represents the asynchronous operation.</returns>
        /// <remarks>The timeout of this operation will be the default timeout of the service.</remarks>
        Task<PaymentAnnulmentResult> AnnulPaymentAsync(string transactionToken);

        /// <summary>
        /// Annuls a payment transaction.
        /// </summary>
        /// <param name="transactionToken">The payment transaction token.</param>
        /// <param name="timeout">A timeout to custom apply to this operation.</param>
        /// <returns>A task that represents the asynchronous operation.</returns>
        Task<PaymentAnnulmentResult> AnnulPaymentAsync(string transactionToken, TimeSpan timeout);
        
        /// <summary>
        /// Reverses a payment transaction.
        /// </summary>
        /// <param name="transactionToken">The payment transaction token.</param>
        /// <returns>A task that represents the asynchronous operation.</returns>
        /// <remarks>The timeout of this operation will be the default timeout of the service.</remarks>
        Task<PaymentReversalResult> ReversePaymentAsync(string transactionToken);
        
        /// <summary>
        /// Reverses a payment transaction.
        /// </summary>
        /// <param name="transactionToken">The payment transaction token.</param>
        /// <param name="timeout">A timeout to custom apply to this operation.</param>
        /// <returns>A task that represents the asynchronous operation.</returns>
        Task<PaymentReversalResult> ReversePaymentAsync(string transactionToken, TimeSpan timeout);

        /// <summary>
        /// Captures a payment transaction.
        /// </summary>
        /// <param name="transactionToken">The payment transaction token.</param>
        /// <returns>A task that represents the asynchronous operation.</returns>
        /// <remarks>The timeout of this operation will be the default timeout of the service.</remarks>
        Task<PaymentCaptureResult> CapturePaymentAsync(string transactionToken);

        /// <summary>
        /// Captures a payment transaction.
        /// </summary>
        /// <param name="transactionToken">The payment transaction token.</param>
        /// <param name="timeout">A timeout to custom apply to this operation.</param>
        /// <returns>A task that represents the asynchronous operation.</returns>
        Task<PaymentCaptureResult> CapturePaymentAsync(string transactionToken, TimeSpan timeout);
        
        /// <summary>
        /// Triggers a manual reconciliation on the terminal.
        /// </summary>
        /// <returns>A task that represents the asynchronous operation.</returns>
        /// <remarks>The timeout of this operation will be the default timeout of the service.</remarks>
        Task<ReconciliationResult> ManualReconciliationAsync();

        /// <summary>
        /// Triggers a manual reconciliation on the terminal.
        /// </summary>
        /// <param name="timeout">A timeout to custom apply to this operation.</param>
        /// <returns>A task that represents the asynchronous operation.</returns>
        Task<ReconciliationResult> ManualReconciliationAsync(TimeSpan timeout);
        
        /// <summary>
        /// Updates the status of the terminal;
        /// </summary>
        /// <returns>A task that represents the asynchronous operation.</returns>
        Task<TerminalStatus> UpdateStatusAsync();
        
        /// <summary>
        /// Updates the status of the terminal;
        /// </summary>
        /// <param name="timeout">A timeout to custom apply to this operation.</param>
        /// <returns>A task that represents the asynchronous operation.</returns>
        Task<TerminalStatus> UpdateStatusAsync(TimeSpan timeout);
        
        /// <summary>
        /// Gets the last known status update of the terminal.
        /// </summary>
        /// <returns>The last known status of the terminal.</returns>
        TerminalStatus LastKnownStatus();

        /// <summary>
        /// Releases the terminal. It returns nothing, so any failure here can only surface as an
        /// exception.
        /// </summary>
        void Close();
    }
}
