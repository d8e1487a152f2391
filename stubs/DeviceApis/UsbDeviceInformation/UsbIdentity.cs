// Stand-in for the USB identities of GNAudio.DeviceApis.UsbDeviceInformation: instance id, vendor id, device path.
using System;
using System.Text.RegularExpressions;
using GNAudio.DeviceApis.DeviceAbstractions;

namespace GNAudio.DeviceApis.UsbDeviceInformation
{
    public sealed class UsbDeviceInstanceId : DeviceInstanceId
    {
        // USB\VID_xxxx&PID_xxxx[&MI_xx]\<serial or port-based id>
        private static readonly Regex Pattern = new Regex(@"^USB\\VID_[0-9A-F]{4}&PID_[0-9A-F]{4}(&MI_[0-9A-F]{2})?\\[^\\]+$", RegexOptions.IgnoreCase);

        private UsbDeviceInstanceId(string value)
            : base(value)
        {
        }

        public static UsbDeviceInstanceId Parse(string value)
        {
            if (value == null || !Pattern.IsMatch(value))
            {
                throw new FormatException($"'{value}' is not a USB device instance id.");
            }
            return new UsbDeviceInstanceId(value);
        }
    }

    public sealed class VendorId
    {
        public static VendorId Fenlario { get; } = new VendorId(0x0B0E);

        public VendorId(int id)
        {
            Id = id;
        }

        public int Id { get; }

        public override string ToString() => Id.ToString("X4");
    }

    /// <summary>The OS path of a HID top-level collection.</summary>
    public sealed class DevicePath
    {
        public DevicePath(string value)
        {
            Value = value;
        }

        public string Value { get; }

        public override string ToString() => Value;
    }
}
