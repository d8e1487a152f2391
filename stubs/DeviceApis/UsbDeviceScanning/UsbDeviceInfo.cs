// Stand-in for what GNAudio.DeviceApis.UsbDeviceScanning tells of a USB device: its infos, event arguments and configuration.
using System;
using System.Collections.Generic;
using GNAudio.DeviceApis.DeviceAbstractions;
using GNAudio.DeviceApis.UsbDeviceInformation;
using Stubs;

namespace GNAudio.DeviceApis.UsbDeviceScanning
{
    public class UsbDeviceInfo
    {
        internal UsbDeviceInfo(DeviceFile file)
        {
            DeviceInstanceId = new DeviceInstanceId(file.Id);
            Description = file.Name;
            VendorId = new VendorId(file.VendorId);
            ProductId = new ProductId(file.ProductId);
        }

        public DeviceInstanceId DeviceInstanceId { get; }
        public string Description { get; }
        public VendorId VendorId { get; }
        public ProductId ProductId { get; }
    }

    public sealed class UsbHidDeviceInfo : UsbDeviceInfo
    {
        internal UsbHidDeviceInfo(DeviceFile file)
            : base(file)
        {
            Collections = file.Collections;
            SerialNumber = file.SerialNumber == null ? null : SerialNumber.Parse(file.SerialNumber);
        }

        internal SerialNumber SerialNumber { get; }

        /// <summary>The top-level collections of the device file.</summary>
        internal IReadOnlyList<CollectionFile> Collections { get; }
    }

    public sealed class UsbDeviceEventArgs : EventArgs
    {
        public UsbDeviceEventArgs(UsbDeviceInfo device)
        {
            Device = device;
        }

        public UsbDeviceInfo Device { get; }
    }

    public sealed class UsbHidDeviceEventArgs : EventArgs
    {
        public UsbHidDeviceEventArgs(UsbHidDeviceInfo device)
        {
            Device = device;
        }

        public UsbHidDeviceInfo Device { get; }
    }

    public sealed class DeviceScannerConfiguration
    {
        public DeviceScannerConfiguration(VendorId vendorId)
        {
            VendorId = vendorId;
        }

        public VendorId VendorId { get; }

        /// <summary>Whether a HID device is also raised as a plain USB device.</summary>
        public bool PublishHidAsUsb { get; set; } = true;
    }
}
