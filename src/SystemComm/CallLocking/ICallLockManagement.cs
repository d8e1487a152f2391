/*
 * Acquires a call lock for a USB transport at a device path, returning success; releasing needs
 * only the transport id.
 */
using Fenlario.DeviceConnector.Devices;
using GNAudio.DeviceApis.UsbDeviceInformation;

namespace Fenlario.DeviceConnector.SystemComm.CallLocking
{
    internal interface ICallLockManagement
    {
        bool TryAcquireCallLock(UsbTransportId deviceId, DevicePath devicePath);
        void ReleaseCallLock(UsbTransportId deviceId);
    }
}
