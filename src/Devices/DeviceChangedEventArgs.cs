/*
 * Wraps a changed device for event handlers and reads its transport id straight from that device.
 */
namespace Fenlario.DeviceConnector.Devices
{
    internal class DeviceChangedEventArgs
    {
        public DeviceChangedEventArgs(IDevice device)
        {
            Device = device;
        }

        public TransportId TransportId => Device.TransportId;
        public IDevice Device { get; }
    }
}
