using System;

namespace Fenlario.DeviceConnector.Domain
{
    internal interface ISystemEventMonitor
    {
        event EventHandler<SystemEventArgs> SystemEventEmitted;

        void Start();
    }
}
