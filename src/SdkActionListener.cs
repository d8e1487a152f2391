/*
 * Reads actions from the SDK stream port in a loop and offers each one to the action handlers in
 * order, stopping at the first that returns true and logging a warning when none does.
 * ListenForActions runs the loop on a long-running task and returns a task that completes only
 * when the loop ends. The loop ends on cancellation, when the other end closes the stream, or
 * after logging an unexpected exception. A RecoverableFlowErrorException is logged, and the loop
 * moves on to the next read.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Fenlario.DeviceConnector.ActionHandlers;
using Fenlario.DeviceConnector.Logging;
using Fenlario.NET.Sdk.DeviceConnector.Protocol;
using Fenlario.NET.Sdk.DeviceConnector.Protocol.Actions;
using Fenlario.NET.Sdk.DeviceConnector.Protocol.Events;
using Fenlario.NET.Sdk.DeviceConnector.Protocol.Port;

namespace Fenlario.DeviceConnector
{
    internal class SdkActionListener : ISdkActionListener
    {
        private IStreamProtocolPort<ActionBase, EventBase> port;
        private ILogReporter logReporter;
        /// <summary>
        /// Copied to an array once, so each action walks the same fixed handler order.
        /// </summary>
        private readonly IActionHandler[] actionHandlers;

        public SdkActionListener(IStreamProtocolPort<ActionBase, EventBase> port, IEnumerable<IActionHandler> actionHandlers, ILogReporter logReporter)
        {
            this.port = port;
            this.logReporter = logReporter;
            this.actionHandlers = actionHandlers.ToArray();
        }

        public Task ListenForActions(CancellationToken token)
        {
            // StartNew with an async delegate yields a Task<Task>. Unwrap returns the inner task,
            // which finishes with DoListen rather than at its first await. An already-cancelled
            // token cancels the task without running the loop.
            return Task.Factory
                .StartNew(() => DoListen(token), token, TaskCreationOptions.LongRunning, TaskScheduler.Default)
                .Unwrap();
        }

        private async Task DoListen(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    var action = await ReadNextAction(token);

                    var actionHandled = false;

                    foreach (var handler in actionHandlers)
                    {
                        // The first handler to return true ends the search, and later handlers
                        // never see that action.
                        actionHandled = await handler.HandleAsync(action);
                        if (actionHandled) break;
                    }

                    if (!actionHandled) 
                    {
                        await logReporter.Warning($"Received unsupported action: {action.Action}");
                    }
                }
                catch (RecoverableFlowErrorException ex)
                {
                    await logReporter.Error(ex.Message);

                    // A recoverable error occurred, but we should stop
                    // poll for anymore actions this iteration, to avoid
                    // face a domino of errors.
                    continue;
                }
                catch (OtherEndClosedStreamException)
                {
                    // This is likely due to the SDK terminating
                    // which will also terminate the DC
                    break;
                }
                catch (System.Exception ex)
                {
                    await logReporter.Error(ex, "SDK action processing failed, this will terminate the Device Connector");
                    break;
                }
            }
        }

        /// <summary>
        /// Races the port read against a delay that ends only on cancellation, so a read that
        /// ignores the token cannot hold up shutdown. If cancellation wins,
        /// OperationCanceledException is thrown, and DoListen's general catch logs it and ends the
        /// loop. Otherwise the read's result or exception is returned.
        /// </summary>
        private async Task<ActionBase> ReadNextAction(CancellationToken token)
        {
            var readTask = port.Read(token);
            using var readCancellation = CancellationTokenSource.CreateLinkedTokenSource(token);
            var cancellationTask = Task.Delay(Timeout.Infinite, readCancellation.Token);

            var completedTask = await Task.WhenAny(readTask, cancellationTask);

            if (completedTask == cancellationTask)
            {
                token.ThrowIfCancellationRequested();
            }

            return await readTask;
        }
    }
}
