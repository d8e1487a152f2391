/*
 * Asynchronous logging at four levels, with exception overloads, a LogLevel-driven LogMessage, and
 * MeasureAsync, which takes a message, an async action and an optional cancellation token.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Fenlario.DeviceConnector.Logging
{
    public interface ILogReporter
    {
        Task Debug(string message);
        Task MeasureAsync(string message, Func<Task> action, CancellationToken cancellationToken = default(CancellationToken));
        Task Info(string message);
        Task Warning(Exception ex, string warning);
        Task Warning(string warning);
        Task Error(Exception ex, string message = null);
        Task Error(string error);
        Task LogMessage(string message, LogLevel level);
    }
}
