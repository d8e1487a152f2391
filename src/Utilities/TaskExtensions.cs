/*
 * Helpers for awaiting a group of tasks with cancellation, and for turning a task's completion
 * into a cancellation.
 */
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using Fenlario.DeviceConnector.Logging;

namespace Fenlario.DeviceConnector.Utilities
{
    internal static class TaskExtensions
    {
        public static async Task WhenAllOrCancelled(this IEnumerable<Task> tasks, CancellationToken cancellationToken)
        {
            // The inner await yields whichever task finished first, and the outer await rethrows
            // its outcome: a task failure, or TaskCanceledException from the delay. Unfinished
            // tasks keep running.
            await await Task.WhenAny(Task.WhenAll(tasks.ToArray()), Task.Delay(Timeout.Infinite, cancellationToken));

            cancellationToken.ThrowIfCancellationRequested();
        }

        public static CancellationTokenSource CancelWhenDone(this Task task)
        {
            var cancellation = new CancellationTokenSource();

            // Runs for any completion state, including faults. If the task is already done, the
            // returned source may already be cancelled.
            task.ContinueWith(_ => cancellation.Cancel(), TaskContinuationOptions.ExecuteSynchronously);

            return cancellation;
        }
    }
}
