/*
 * Named on/off switches; GnpActionHandler enables "gnp" and checks it before forwarding commands.
 */
namespace Fenlario.DeviceConnector
{
    internal interface IFeatureSwitchBoard
    {
        bool IsEnabled(string featureName);
        void Enable(string featureName);
    }
}
