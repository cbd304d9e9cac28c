using System;
using System.Threading.Tasks;

namespace TORMEVEL.Integrations.Nets.Protocols
{
    /// <summary>
    /// Defines the basic functionality of a Nets protocol command
    /// </summary>
    public abstract class Command : ICommand
    {
        public abstract Task<ICommandResult> ExecuteAsync();

        public TimeSpan Timeout { get; }

        /// <summary>
        /// Recomputed on every read, so it is always Timeout from now rather than a fixed deadline.
        /// </summary>
        public DateTimeOffset DueTime => DateTimeOffset.Now.Add(Timeout);

        protected Command(TimeSpan timeout)
        {
            Timeout = timeout;
        }
    }
}
