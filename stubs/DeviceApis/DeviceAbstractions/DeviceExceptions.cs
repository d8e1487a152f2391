// Stand-in for the exceptions of GNAudio.DeviceApis.DeviceAbstractions that tell a device has gone.
using System;

namespace GNAudio.DeviceApis.DeviceAbstractions
{
    /// <summary>The device was removed while the program used it.</summary>
    public class DeviceRemovedException : Exception
    {
        public DeviceRemovedException()
            : base("The device has been removed.")
        {
        }
    }

    /// <summary>The device was not connected when the program opened it.</summary>
    public class DeviceDisconnectedException : Exception
    {
        public DeviceDisconnectedException()
            : base("The device is not connected.")
        {
        }
    }
}
