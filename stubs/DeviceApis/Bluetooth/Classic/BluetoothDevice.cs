// Stand-in for GNAudio.DeviceApis.Bluetooth.Classic: a Bluetooth classic device (a `bt` device file) and its hub.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using GNAudio.DeviceApis.DeviceAbstractions;
using Stubs;

namespace GNAudio.DeviceApis.Bluetooth.Classic
{
    public sealed class BluetoothDevice
    {
        internal BluetoothDevice(DeviceFile file)
        {
            File = file;
            Id = new DeviceInstanceId(file.Id);
            Address = new BluetoothAddress(file.Address);
            ProductId = new ProductId(file.ProductId);
        }

        internal DeviceFile File { get; }

        public DeviceInstanceId Id { get; }

        public string Name => File.Name;

        public BluetoothAddress Address { get; }

        public ProductId ProductId { get; }

        public override string ToString() => $"{Name} ({Id})";
    }

    public interface IBluetoothDeviceHub
    {
        event EventHandler<DeviceEventArgs<BluetoothDevice>> DeviceAdded;

        event EventHandler<DeviceEventArgs<BluetoothDevice>> DeviceRemoved;

        Task<IReadOnlyList<BluetoothDevice>> GetDevicesAsync(CancellationToken cancellationToken = default);
    }
}
