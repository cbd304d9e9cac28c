using System;
using System.Threading.Tasks;

namespace TORMEVEL.Integrations.WestPay.Protocols
{
    /// <summary>
    /// Base for asynchronous commands to the West Pay terminal.
    /// </summary>
    public abstract class Command : ICommand
    {
        public abstract Task<ICommandResult> ExecuteAsync();

        /// <summary>
        /// Gets the timeout.
        /// </summary>
        /// <value>
        /// The timeout.
        /// </value>
        public TimeSpan Timeout { get; }
        /// <summary>
        /// Gets the due time.
        /// </summary>
        /// <value>
        /// The due time.
        /// </value>
        public DateTimeOffset DueTime => DateTimeOffset.Now.Add(Timeout);

        /// <summary>
        /// Initializes a new instance of the <see cref="Command"/> class.
        /// </summary>
        /// <param name="timeout">The timeout.</param>
        protected Command(TimeSpan timeout)
        {
            Timeout = timeout;
        }
    }
}
