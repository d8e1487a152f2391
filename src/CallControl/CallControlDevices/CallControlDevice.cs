using System;
using System.Runtime.InteropServices;
using Fenlario.DeviceConnector.CallControl.ApiAdapter;
using Fenlario.DeviceConnector.CallControl.Native;
using Fenlario.DeviceConnector.Devices;

namespace Fenlario.DeviceConnector.CallControl.CallControlDevices
{
    /// <summary>
    /// A headset's call-control device with its microphone, whose endpoint mute it reports as MuteChanged.
    /// </summary>
    internal sealed class CallControlDevice
        : ICallControlDevice, IAudioEndpointVolumeCallback
    {
        private const uint ClsctxAll = 23;

        private readonly CaptureDevice captureDevice;
        private IAudioEndpointVolume endpointVolume;
        private bool? muted;

        public CallControlDevice(TransportId transportId, string id, string name, CaptureDevice captureDevice)
        {
            TransportId = transportId;
            Id = id;
            Name = name;
            this.captureDevice = captureDevice;
        }

        public event EventHandler<MuteStateChangedEventArgs> MuteChanged;

        public TransportId TransportId { get; }

        public string Id { get; }

        public string Name { get; }

        public void RegisterForVolumeChanges()
        {
            var iid = typeof(IAudioEndpointVolume).GUID;
            captureDevice.Device.Activate(ref iid, ClsctxAll, IntPtr.Zero, out var instance);
            endpointVolume = (IAudioEndpointVolume)instance;
            endpointVolume.RegisterControlChangeNotify(this);
        }

        public int OnNotify(IntPtr notifyData)
        {
            // Volume changes are notified too: only a change of the mute flag is passed on.
            var isMuted = Marshal.PtrToStructure<AUDIO_VOLUME_NOTIFICATION_DATA>(notifyData).bMuted;
            if (isMuted != muted)
            {
                muted = isMuted;
                MuteChanged?.Invoke(this, new MuteStateChangedEventArgs(isMuted));
            }

            return 0;
        }

        public void Dispose()
        {
            if (endpointVolume != null)
            {
                endpointVolume.UnregisterControlChangeNotify(this);
                Marshal.ReleaseComObject(endpointVolume);
            }

            captureDevice.Dispose();
        }
    }
}
