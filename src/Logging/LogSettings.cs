/*
 * Holds the minimum log level, Info by default. EnableDebug lowers it to Debug and returns the
 * same instance for chaining.
 */
namespace Fenlario.DeviceConnector.Logging
{
    class LogSettings
    {
        public LogLevel MinLogLevel { get; set; } = LogLevel.Info;

        public LogSettings EnableDebug()
        {
            MinLogLevel = LogLevel.Debug;
            return this;
        }
    }
}
