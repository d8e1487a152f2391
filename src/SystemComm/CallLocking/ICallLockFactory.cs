/*
 * Makes an ICallLock for the USB device at a given path.
 */
using GNAudio.DeviceApis.UsbDeviceInformation;

namespace Fenlario.DeviceConnector.SystemComm.CallLocking
{
    internal interface ICallLockFactory
    {
        ICallLock CreateCallLock(DevicePath devicePath);
    }
}
