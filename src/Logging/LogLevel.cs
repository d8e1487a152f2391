/*
 * Four log levels; as unnumbered members they take 0 (Debug) through 3 (Error).
 */
namespace Fenlario.DeviceConnector.Logging
{
    public enum LogLevel
    {
        Debug,
        Info,
        Warning,
        Error
    }
}
