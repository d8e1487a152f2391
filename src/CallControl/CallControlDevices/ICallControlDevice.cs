using System;
using Fenlario.DeviceConnector.CallControl.ApiAdapter;
using Fenlario.DeviceConnector.Devices;

namespace Fenlario.DeviceConnector.CallControl.CallControlDevices
{
    internal interface ICallControlDevice : IDisposable
    {
        event EventHandler<MuteStateChangedEventArgs> MuteChanged;

        TransportId TransportId { get; }

        /// <summary>The OS's call-control device id, or null when calls can't be tied to a device.</summary>
        string Id { get; }

        string Name { get; }

        void RegisterForVolumeChanges();
    }
}
