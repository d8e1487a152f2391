namespace Fenlario.DeviceConnector
{
    internal class DeviceConnectorConfiguration
    {
        public bool EnableClassicBluetooth { get; set; }
        public bool EnablePrivateGnp { get; set; }
    }
}
