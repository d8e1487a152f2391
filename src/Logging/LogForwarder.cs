/*
 * Adapts the Microsoft.Extensions.Logging ILogger interface onto ILogReporter, so library log
 * output reaches the same reporter. Only Warning and higher pass IsEnabled. Each entry that passes
 * is prefixed with a "==> " marker, gets the exception text appended, and has its level translated
 * by Map.
 */
using System;
using Microsoft.Extensions.Logging;

namespace Fenlario.DeviceConnector.Logging
{
    class LogForwarder<T> : ILogger<T>
    {
        private ILogReporter logReporter;

        public LogForwarder(ILogReporter logReporter)
        {
            this.logReporter = logReporter;
        }

        public IDisposable BeginScope<TState>(TState state)
        {
            // Scopes are not supported; returning null is harmless because a C# using statement
            // ignores a null disposable.
            return null;
        }

        public bool IsEnabled(Microsoft.Extensions.Logging.LogLevel logLevel)
        {
            // LogLevel.None (6) also passes this check and is reported as Info by Map.
            return logLevel >= Microsoft.Extensions.Logging.LogLevel.Warning;
        }

        public void Log<TState>(Microsoft.Extensions.Logging.LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState,
            Exception, string> formatter)
        {
            if (IsEnabled(logLevel))
            {
                var stringBuilder = new System.Text.StringBuilder();
                stringBuilder.Append("==> ");
                stringBuilder.AppendLine(formatter.Invoke(state, exception));
                if (exception != null)
                {
                    stringBuilder.AppendLine(exception.ToString());
                }

                // The returned task is discarded, since ILogger.Log is synchronous.
                logReporter.LogMessage(stringBuilder.ToString(), Map(logLevel));
            }
        }

        private static LogLevel Map(Microsoft.Extensions.Logging.LogLevel logLevel)
        {
            switch (logLevel)
            {
                case Microsoft.Extensions.Logging.LogLevel.Trace:
                case Microsoft.Extensions.Logging.LogLevel.Debug:
                    return LogLevel.Debug;
                case Microsoft.Extensions.Logging.LogLevel.Information:
                    return LogLevel.Info;
                case Microsoft.Extensions.Logging.LogLevel.Warning:
                    return LogLevel.Warning;
                case Microsoft.Extensions.Logging.LogLevel.Error:
                case Microsoft.Extensions.Logging.LogLevel.Critical:
                    return LogLevel.Error;
                // Trace and Debug collapse to Debug, Error and Critical collapse to Error, and
                // anything else becomes Info.
                case Microsoft.Extensions.Logging.LogLevel.None:
                default:
                    return LogLevel.Info;
            }
        }
    }
}
