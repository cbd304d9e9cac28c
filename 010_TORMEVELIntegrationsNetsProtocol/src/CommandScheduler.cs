/*
 * Runs asynchronous commands strictly one after another on a single background consumer and gives
 * each caller a task for its own result. EnqueueAsync pairs a command with a TaskCompletionSource
 * and puts the pair on a FIFO blocking queue. The dispatcher loop, started by the constructor,
 * takes the pairs in order, awaits each command and completes the matching task with its result or
 * exception. Close cancels the shared token, which stops both enqueuing and dispatching.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using log4net;

namespace TORMEVEL.Integrations.Nets.Protocols
{
    public class CommandScheduler
    {
        /// <summary>
        /// Each entry carries the caller's TaskCompletionSource so the dispatcher can complete
        /// exactly that caller's task.
        /// </summary>
        private readonly BlockingCollection<Tuple<ICommand, TaskCompletionSource<ICommandResult>>> _commandQueue;
        private readonly CancellationTokenSource _cancellationSource;
        private readonly CancellationToken _cancellationToken;
        private readonly Task _commandDispatcher;
        private readonly ILog _log = LogManager.GetLogger(typeof(CommandScheduler));

        public CommandScheduler()
        {
            _commandQueue = new BlockingCollection<Tuple<ICommand, TaskCompletionSource<ICommandResult>>>(new ConcurrentQueue<Tuple<ICommand, TaskCompletionSource<ICommandResult>>>());
            _cancellationSource = new CancellationTokenSource();
            _cancellationToken = _cancellationSource.Token;
            _commandDispatcher = Task.Factory.StartNew(CommandDispatcher, _cancellationToken);
        }

        public Task<ICommandResult> EnqueueAsync(ICommand command)
        {
            var commandCompletionSource = new TaskCompletionSource<ICommandResult>();
            // Once Close has cancelled the token, this Add throws OperationCanceledException
            // instead of queueing the command.
            _commandQueue.Add(new Tuple<ICommand, TaskCompletionSource<ICommandResult>>(command, commandCompletionSource), _cancellationToken);

            return commandCompletionSource.Task;
        }

        private async Task CommandDispatcher()
        {
            _log.Info("Command dispatcher is running");
            try
            {
                foreach (var entry in _commandQueue.GetConsumingEnumerable(_cancellationToken))
                {
                    try
                    {
                        // The command is awaited before the next entry is taken, so only one
                        // command runs at a time.
                        var commandResult = await ExecuteCommand(entry.Item1).ConfigureAwait(false);

                        entry.Item2.SetResult(commandResult);
                    }
                    catch (Exception e)
                    {
                        entry.Item2.SetException(e);
                    }

                    // Once Close has been called, the loop stops after the current command, even
                    // if entries are still queued; those entries are not run.
                    _cancellationToken.ThrowIfCancellationRequested();
                }
            }
            finally
            {
                _log.Info("Command dispatcher is stopped");
            }
        }

        private async Task<ICommandResult> ExecuteCommand(ICommand command)
        {
            _log.Debug($"Executing command \"{command.GetType()}\"");
            var commandResult = await command.ExecuteAsync().ConfigureAwait(false);
            _log.Debug($"Finished executing \"{command.GetType()}\"");
            return commandResult;
        }

        public void Close()
        {
            if (_cancellationSource != null && !_cancellationSource.IsCancellationRequested)
            {
                _cancellationSource.Cancel();
            }
        }
    }
}
