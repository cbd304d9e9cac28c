/*
 * Runs submitted commands one at a time, in the order they were queued, on one background
 * dispatcher loop that the constructor starts. EnqueueAsync pairs each command with a
 * TaskCompletionSource and returns that source's task. The loop takes pairs off the queue, awaits
 * the command, and completes the task with the result or the exception. Close cancels the shared
 * token, which stops the loop and makes later EnqueueAsync calls throw.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using log4net;

namespace TORMEVEL.Integrations.WestPay.Protocols
{

    public class CommandScheduler
    {
        private readonly log4net.ILog _log = log4net.LogManager.GetLogger(typeof(CommandScheduler));

        /// <summary>
        /// Each entry holds the command and the completion source its caller is awaiting.
        /// </summary>
        private readonly BlockingCollection<Tuple<ICommand, TaskCompletionSource<ICommandResult>>> _commandQueue;

        /// <summary>
        /// Add, Take and the loop all use this source's token, and nothing creates a new one, so
        /// after Close the scheduler cannot be restarted.
        /// </summary>
        private readonly CancellationTokenSource _cancellationSource;
        private readonly CancellationToken _cancellationToken;
        private readonly Task _commandDispatcher;

        public CommandScheduler()
        {
            // Concurrent queue is needed to be able to do a blocking 'Take'
            _commandQueue = new BlockingCollection<Tuple<ICommand, TaskCompletionSource<ICommandResult>>>(new ConcurrentQueue<Tuple<ICommand, TaskCompletionSource<ICommandResult>>>());
            _cancellationSource = new CancellationTokenSource();
            _cancellationToken = _cancellationSource.Token;
            _commandDispatcher = Task.Factory.StartNew(CommandDispatcher, _cancellationToken);
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods", MessageId = "command")]
        public Task<ICommandResult> EnqueueAsync(ICommand command)
        {
            var tcs = new TaskCompletionSource<ICommandResult>();

            // Once the token is cancelled, Add throws OperationCanceledException instead of
            // queueing, and the caller gets no task.
            _commandQueue.Add(new Tuple<ICommand, TaskCompletionSource<ICommandResult>>(command, tcs), _cancellationToken);

            return tcs.Task;
        }

        // ReSharper disable once FunctionNeverReturns
        private async Task CommandDispatcher()
        {
            _log.Info("Command dispatcher is running");
            try
            {
                while (true)
                {
                    // Blocks until an item arrives or the token is cancelled; cancellation throws
                    // OperationCanceledException, which leaves the loop through the finally.
                    var item = _commandQueue.Take(_cancellationToken);
                    try
                    {
                        // The next Take happens only after this await finishes, which keeps
                        // commands strictly sequential.
                        var result = await ExecuteCommand(item.Item1).ConfigureAwait(false);

                        item.Item2.SetResult(result);
                    }
                    catch (Exception ex)
                    {
                        // A failing command faults only its own task, and the loop goes on to the
                        // next item.
                        item.Item2.SetException(ex);
                    }

                    // Checked only after the current item is completed, so a command already
                    // running when Close is called still gets its result.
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

            var result = await command.ExecuteAsync().ConfigureAwait(false);

            _log.Debug($"Finished executing \"{command.GetType()}\"");

            return result;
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
