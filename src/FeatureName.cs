/*
 * Feature-switch keys; "gnp" gates forwarding of GNP commands in GnpActionHandler.
 */
namespace Fenlario.DeviceConnector
{
    internal static class FeatureName
    {
        public const string Gnp = "gnp";
    }
}
