using Fenlario.DeviceConnector.CallControl.Native;

namespace Fenlario.DeviceConnector.CallControl.CallControlDevices
{
    internal interface ICaptureDeviceFactory
    {
        CaptureDevice CreateFrom(IMMDevice device);
    }
}
