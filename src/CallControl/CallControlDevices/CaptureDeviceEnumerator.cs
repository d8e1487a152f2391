/*
 * Finds audio capture endpoints through the Core Audio IMMDeviceEnumerator and turns them into
 * CaptureDevice objects via the injected factory. The default device is the communications-role
 * capture endpoint. A lookup by container id walks the active capture endpoints lazily and returns
 * the first one whose ContainerId matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

using Fenlario.DeviceConnector.CallControl.Native;

namespace Fenlario.DeviceConnector.CallControl.CallControlDevices
{
    internal class CaptureDeviceEnumerator
        : ICaptureDeviceEnumerator
    {
        private IMMDeviceEnumerator deviceEnumerator;
        private ICaptureDeviceFactory captureDeviceFactory;

        /// <summary>
        /// This state mask is passed to EnumAudioEndpoints so that only active capture endpoints
        /// are listed.
        /// </summary>
        private const uint ActiveDevicesStateMask = 1u;

        public CaptureDeviceEnumerator(IMMDeviceEnumerator deviceEnumerator, ICaptureDeviceFactory captureDeviceFactory)
        {
            this.deviceEnumerator = deviceEnumerator;
            this.captureDeviceFactory = captureDeviceFactory;
        }

        public CaptureDevice GetDefaultDevice()
        {
            deviceEnumerator.GetDefaultAudioEndpoint(EDataFlow.eCapture, ERole.eCommunications, out var device);
            return captureDeviceFactory.CreateFrom(device);
        }

        public CaptureDevice GetCaptureDeviceForContainer(Guid containerId)
        {
            // Devices that don't match are disposed as the loop passes them, while the matching
            // device is returned undisposed and becomes the caller's to dispose. Returning early
            // also disposes the iterator, which releases the collection through the using in
            // GetCaptureDevices.
            foreach (var captureDevice in GetCaptureDevices())
            {
                if (captureDevice.ContainerId == containerId)
                {
                    return captureDevice;
                }
                captureDevice.Dispose();
            }

            // Reached when no active capture endpoint shares the container id, including when
            // there are no capture endpoints at all.
            throw new InvalidOperationException($"No capture device found for container {containerId}");
        }

        private IEnumerable<CaptureDevice> GetCaptureDevices()
        {
            // Because this is an iterator, the collection stays alive until enumeration finishes
            // or the enumerator is disposed.
            using var captureDeviceCollection = GetCaptureDeviceCollection();
            var count = captureDeviceCollection.Count();

            for (uint index = 0; index < count; index++)
            {
                yield return captureDeviceCollection.Get(index);
            }
        }

        private CaptureDeviceCollection GetCaptureDeviceCollection()
        {
            deviceEnumerator.EnumAudioEndpoints(EDataFlow.eCapture, ActiveDevicesStateMask, out var instance);
            var collection = (IMMDeviceCollection)Marshal.GetObjectForIUnknown(instance);
            return new CaptureDeviceCollection(captureDeviceFactory, instance, collection);
        }
    }
}
