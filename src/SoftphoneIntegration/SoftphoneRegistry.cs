/*
 * Remembers the softphone information most recently registered and exposes its name, falling back
 * to a built-in default name until Register is first called.
 */
using Fenlario.DeviceConnector.Logging;
using Fenlario.NET.Sdk.DeviceConnector.Protocol.Actions;

namespace Fenlario.DeviceConnector.SoftphoneIntegration
{
    internal class SoftphoneRegistry : ISoftphoneRegistry
    {
        private ILogReporter logReporter;
        private const string DefaultSoftphoneName = "Fenlario Easy Call Control";
        private ActionSetSoftphoneInfo registeredInfo = null;

        public SoftphoneRegistry(ILogReporter logger)
        {
            logReporter = logger;
        }

        public string SoftphoneName => registeredInfo?.Name ?? DefaultSoftphoneName;

        public void Register(ActionSetSoftphoneInfo softphoneInfo)
        {
            // Each call replaces the previous registration; the logging task is not awaited.
            logReporter.Info("Registering softphone: " + softphoneInfo.Name + " (" + softphoneInfo.Id + ")");
            registeredInfo = softphoneInfo;
        }
    }
}
