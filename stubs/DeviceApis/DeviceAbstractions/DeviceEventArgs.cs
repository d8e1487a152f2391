// Stand-in for GNAudio.DeviceApis.DeviceAbstractions.DeviceEventArgs: the device a hub added or removed.
using System;

namespace GNAudio.DeviceApis.DeviceAbstractions
{
    public class DeviceEventArgs<T> : EventArgs
    {
        public DeviceEventArgs(T device)
        {
            Device = device;
        }

        public T Device { get; }
    }
}
