using System;
using System.Runtime.InteropServices;
using Fenlario.DeviceConnector.CallControl.Native;

namespace Fenlario.DeviceConnector.CallControl.CallControlDevices
{
    internal sealed class CaptureDevice
        : IDisposable
    {
        public CaptureDevice(string id, string name, Guid containerId, IMMDevice device)
        {
            Id = id;
            Name = name;
            ContainerId = containerId;
            Device = device;
        }

        public string Id { get; }

        public string Name { get; }

        public Guid ContainerId { get; }

        public IMMDevice Device { get; }

        public void Dispose() => Marshal.ReleaseComObject(Device);
    }
}
