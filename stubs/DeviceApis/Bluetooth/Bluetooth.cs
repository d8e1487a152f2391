// Stand-in for GNAudio.DeviceApis.Bluetooth: vendor ids, the hubs' vendor filter, and the address
// type of the Bluetooth devices (taken from the machine's `ble` and `bt` device files).
using System;
using System.Linq;
using Stubs;

namespace GNAudio.DeviceApis.Bluetooth
{
    public sealed class VendorId
    {
        /// <summary>The maker's devices report over Bluetooth the vendor id they have over USB.</summary>
        public static readonly VendorId GNAudio = new VendorId(UsbDeviceInformation.VendorId.Fenlario.Id);

        public VendorId(int id)
        {
            Id = id;
        }

        public int Id { get; }

        public override string ToString() => $"0x{Id:X4}";
    }

    public sealed class DeviceFilter
    {
        private readonly VendorId[] vendorIds;

        private DeviceFilter(VendorId[] vendorIds)
        {
            this.vendorIds = vendorIds;
        }

        public static DeviceFilter AllowVendorIds(params VendorId[] vendorIds) => new DeviceFilter(vendorIds);

        internal bool Allows(DeviceFile device, string kind) => device.Kind == kind && vendorIds.Any(v => v.Id == device.VendorId);
    }

    public sealed class BluetoothAddress
    {
        private readonly byte[] bytes;

        /// <summary>Reads an address written as hex bytes, with or without ':', '-' or ' ' between them.</summary>
        internal BluetoothAddress(string address)
        {
            bytes = SimulatedMachine.FromHex(new string((address ?? "").Where(Uri.IsHexDigit).ToArray()));
        }

        /// <summary>The bytes in hex, a space between each two.</summary>
        public override string ToString() => string.Join(" ", bytes.Select(b => b.ToString("X2")));
    }
}
