/*
 * Turns log calls into EventLog events sent through an event publisher, filtered by a minimum
 * level from LogSettings. Every level-specific method funnels into LogMessage. The exception
 * overloads first build a combined text in LogException. MeasureAsync times an action and reports
 * the duration at Debug level.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Fenlario.NET.Sdk.DeviceConnector.Protocol.Events;

namespace Fenlario.DeviceConnector.Logging
{
    class LogReporter : ILogReporter
    {
        private LogSettings settings;
        private IEventPublisher eventPublisher;

        public LogReporter(LogSettings settings, IEventPublisher eventPublisher)
        {
            this.settings = settings;
            this.eventPublisher = eventPublisher;
        }

        public LogReporter(IEventPublisher eventPublisher) : this(new LogSettings(), eventPublisher)
        {
        }

        public Task Debug(string message)
        {
            return LogMessage(message, LogLevel.Debug);
        }

        public async Task MeasureAsync(
            string message,
            Func<Task> action,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            var timer = Stopwatch.StartNew();
            // The infinite delay ends only when the token is cancelled, so cancellation stops the
            // wait but not the action. Awaiting the winner rethrows either the action's exception
            // or the delay's cancellation.
            await await Task.WhenAny(action.Invoke(), Task.Delay(Timeout.Infinite, cancellationToken));
            cancellationToken.ThrowIfCancellationRequested();
            timer.Stop();
            // This is logged only when the action finished first, e.g. "Load: 00:00:01.2500000".
            await Debug($"{message}: {timer.Elapsed}");
        }

        public Task Info(string message)
        {
            return LogMessage(message, LogLevel.Info);
        }

        public Task Warning(Exception ex, string warning)
        {
            return LogException(ex, warning, LogLevel.Warning);
        }

        public Task Warning(string warning)
        {
            return LogMessage(warning, LogLevel.Warning);
        }

        public Task Error(Exception ex, string message = null)
        {
            return LogException(ex, message, LogLevel.Error);
        }

        public Task Error(string error)
        {
            return LogMessage(error, LogLevel.Error);
        }


        public Task LogMessage(string message, LogLevel level)
        {
            // Levels ordered below the configured minimum are dropped without publishing.
            if (level < settings.MinLogLevel)
            {
                return Task.CompletedTask;
            }

            try
            {
                var logEvent = new Fenlario.NET.Sdk.DeviceConnector.Protocol.Events.EventLog
                {
                    Message = message,
                    Level = level.ToString().ToLower()
                };
                // Exceptions thrown while building or starting the publish are swallowed, so
                // logging does not throw to the caller. A task that faults later is returned as
                // is.
                return eventPublisher.Publish(logEvent);
            }
            catch (Exception)
            {
            }

            return Task.CompletedTask;
        }

        private Task LogException(Exception ex, string message, LogLevel level)
        {
            // A null message yields just the exception text. A message of "Save failed" yields
            // "Save failed:", a newline, then the exception text.
            message = message == null ? "" : message + ":" + Environment.NewLine;
            message += ex.ToString();

            return this.LogMessage(message, level);
        }
    }
}
