using System;
using System.Runtime.InteropServices;
using Fenlario.DeviceConnector.CallControl.Native;

namespace Fenlario.DeviceConnector.CallControl.CallControlDevices
{
    internal sealed class CaptureDeviceCollection
        : IDisposable
    {
        private readonly ICaptureDeviceFactory captureDeviceFactory;
        private readonly IntPtr ptr;
        private readonly IMMDeviceCollection collection;

        public CaptureDeviceCollection(ICaptureDeviceFactory captureDeviceFactory, IntPtr ptr, IMMDeviceCollection collection)
        {
            this.captureDeviceFactory = captureDeviceFactory;
            this.ptr = ptr;
            this.collection = collection;
        }

        public uint Count()
        {
            collection.GetCount(out var count);
            return count;
        }

        public CaptureDevice Get(uint index)
        {
            collection.Item(index, out var device);
            return captureDeviceFactory.CreateFrom(device);
        }

        public void Dispose() => Marshal.Release(ptr);
    }
}
