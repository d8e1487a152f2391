/*
 * Process exit codes: 0 means success and 1 an unknown error.
 */
namespace Fenlario.DeviceConnector
{
    internal static class ExitCode
    {
        public const int Success = 0;
        public const int UnknownError = 1;
    }
}
