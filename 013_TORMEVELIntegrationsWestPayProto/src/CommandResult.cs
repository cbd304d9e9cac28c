using System;
using TORMEVEL.Integrations.WestPay.Protocols.Results;

namespace TORMEVEL.Integrations.WestPay.Protocols
{
    /// <summary>
    /// Common abstract base for ICommandResults.
    /// </summary>
    /// <typeparam name="TType">The type of the type.</typeparam>
    public abstract class CommandResult<TType> : ICommandResult where TType : ICommandResult, new()
    {
        /// <summary>
        /// Gets or sets the terminal vendor.
        /// </summary>
        /// <value>
        /// The terminal vendor.
        /// </value>
        public virtual string TerminalVendor { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="CommandResult{TType}"/> is success.
        /// </summary>
        /// <value>
        ///   <c>true</c> if success; otherwise, <c>false</c>.
        /// </value>
        public virtual bool Success { get; set; }
        /// <summary>
        /// Gets or sets the error.
        /// </summary>
        /// <value>
        /// The error.
        /// </value>
        public virtual ErrorCondition Error { get; set; }

        /// <summary>
        /// Sets a command result to failed, with a specific error.
        /// </summary>
        /// <param name="error">The error.</param>
        public static TType Failure(ErrorCondition error)
        {
            // The new() constraint lets the failure result be built with its parameterless
            // constructor. All fields other than Success and Error keep their defaults.
            return new TType()
            {
                Success = false,
                Error = error
            };
        }

        /// <summary>
        /// Returns a <see cref="System.String" /> that represents this instance.
        /// </summary>
        /// <returns>
        /// A <see cref="System.String" /> that represents this instance.
        /// </returns>
        public override string ToString()
        {
            // This gives text such as "West :: <result type> - Success: False - Error: Cancel".
            return $"{this.TerminalVendor} :: {typeof(TType)} - Success: {this.Success} - Error: {this.Error}";
        }
    }
}
