using Windows.Foundation.Metadata;

namespace Fenlario.DeviceConnector.CallControl
{
    internal static class FeatureSupport
    {
        /// <summary>Whether the OS can tie a call to a call-control device (the coordinator's WithOptions requests).</summary>
        public static bool SupportsAssociatedDevices =>
            ApiInformation.IsMethodPresent("Windows.ApplicationModel.Calls.VoipCallCoordinator", "RequestNewIncomingCallWithOptions");
    }
}
