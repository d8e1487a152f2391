using System;

namespace Fenlario.DeviceConnector.CallControl.CallControlDevices
{
    internal interface ICaptureDeviceEnumerator
    {
        CaptureDevice GetDefaultDevice();
        CaptureDevice GetCaptureDeviceForContainer(Guid containerId);
    }
}
