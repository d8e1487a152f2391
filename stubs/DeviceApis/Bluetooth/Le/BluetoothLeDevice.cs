// Stand-in for GNAudio.DeviceApis.Bluetooth.Le: a Bluetooth LE device (a `ble` device file) and its hub.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using GNAudio.DeviceApis.DeviceAbstractions;
using Stubs;

namespace GNAudio.DeviceApis.Bluetooth.Le
{
    public sealed class BluetoothLeDevice
    {
        internal BluetoothLeDevice(DeviceFile file)
        {
            File = file;
            Id = new DeviceInstanceId(file.Id);
        }

        internal DeviceFile File { get; }

        public DeviceInstanceId Id { get; }

        public string Name => File.Name;

        public override string ToString() => $"{Name} ({Id})";
    }

    public interface IBluetoothLeDeviceHub
    {
        event EventHandler<DeviceEventArgs<BluetoothLeDevice>> DeviceAdded;

        event EventHandler<DeviceEventArgs<BluetoothLeDevice>> DeviceRemoved;

        Task<IReadOnlyList<BluetoothLeDevice>> GetDevicesAsync(CancellationToken cancellationToken = default);
    }
}
