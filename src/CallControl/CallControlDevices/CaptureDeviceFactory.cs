/*
 * Builds a CaptureDevice from a Core Audio endpoint by reading its id, container id and friendly
 * name. The property store is opened only for those reads and released before returning, while the
 * endpoint itself is handed to the CaptureDevice.
 */
using Fenlario.DeviceConnector.CallControl.Native;

namespace Fenlario.DeviceConnector.CallControl.CallControlDevices
{
    internal class CaptureDeviceFactory
        : ICaptureDeviceFactory
    {
        public CaptureDeviceFactory()
        {
        }

        public CaptureDevice CreateFrom(IMMDevice device)
        {
            device.GetId(out var id);

            using var propertyStore = PropertyStore.ForDevice(device);
            var containerId = propertyStore.GetContainerId();
            var name = propertyStore.GetFriendlyName();

            return new CaptureDevice(id, name, containerId, device);
        }
    }
}
