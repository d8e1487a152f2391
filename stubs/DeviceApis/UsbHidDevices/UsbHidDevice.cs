// Stand-in for the HID device of GNAudio.DeviceApis.UsbHidDevices: a simulated hid device file and its top-level collections.
using System;
using System.Collections.Generic;
using System.Linq;
using GNAudio.DeviceApis.DeviceAbstractions;
using GNAudio.DeviceApis.UsbDeviceInformation;
using GNAudio.DeviceApis.UsbDeviceScanning;
using Microsoft.Extensions.Logging;

namespace GNAudio.DeviceApis.UsbHidDevices
{
    public enum ReportType
    {
        Input,
        Output,
        Feature
    }

    public interface IUsbHidDevice : IDisposable
    {
        DeviceInstanceId DeviceInstanceId { get; }
        string Name { get; }
        SerialNumber SerialNumber { get; }
        VendorId VendorId { get; }
        ProductId ProductId { get; }
        ITopLevelCollectionCollection TopLevelCollections { get; }
    }

    public interface ITopLevelCollectionCollection : IEnumerable<ITopLevelCollection>
    {
    }

    public static class TopLevelCollectionExtensions
    {
        /// <summary>The collections that have a report of <paramref name="reportType"/> with <paramref name="usage"/>.</summary>
        public static IEnumerable<ITopLevelCollection> WithUsage(this IEnumerable<ITopLevelCollection> collections, ReportType reportType, Usage usage)
        {
            return collections.Where(c => c.GetDescriptor().GetAllReports()
                .Any(r => r.ReportType == reportType && r.Capabilities.Any(x => x.Usage == usage)));
        }
    }

    public sealed class UsbHidDevice : IUsbHidDevice
    {
        public UsbHidDevice(ILogger logger, UsbHidDeviceInfo deviceInfo)
        {
            DeviceInstanceId = deviceInfo.DeviceInstanceId;
            Name = deviceInfo.Description;
            SerialNumber = deviceInfo.SerialNumber;
            VendorId = deviceInfo.VendorId;
            ProductId = deviceInfo.ProductId;
            var collections = new TopLevelCollectionCollection();
            collections.AddRange(deviceInfo.Collections.Select(c => new TopLevelCollection(DeviceInstanceId.Value, c)));
            TopLevelCollections = collections;
        }

        public DeviceInstanceId DeviceInstanceId { get; }
        public string Name { get; }
        public SerialNumber SerialNumber { get; }
        public VendorId VendorId { get; }
        public ProductId ProductId { get; }

        public ITopLevelCollectionCollection TopLevelCollections { get; }

        public void Dispose()
        {
            foreach (var collection in TopLevelCollections)
            {
                collection.Close();
            }
        }

        private sealed class TopLevelCollectionCollection : List<ITopLevelCollection>, ITopLevelCollectionCollection
        {
        }
    }

    public sealed class InputSwitchEventArgs : EventArgs
    {
        public InputSwitchEventArgs(Usage usage, bool value)
        {
            Usage = usage;
            Value = value;
        }

        public Usage Usage { get; }
        public bool Value { get; }
    }

    public sealed class InputDataEventArgs : EventArgs
    {
        public InputDataEventArgs(Usage usage, byte[] value)
        {
            Usage = usage;
            Value = value;
        }

        public Usage Usage { get; }
        public byte[] Value { get; }
    }
}
