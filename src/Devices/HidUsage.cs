/*
 * Immutable record of one HID usage, holding its report type, usage, absolute or relative value
 * type and report size, as built by HidDescriptor.For.
 */
using GNAudio.DeviceApis.UsbDeviceInformation;
using GNAudio.DeviceApis.UsbHidDevices;

namespace Fenlario.DeviceConnector.Devices
{
    public class HidUsage
    {
        public HidUsage(ReportType reportType, Usage usage, ValueType valueType, int reportSize)
        {
            ReportType = reportType;
            Usage = usage;
            ValueType = valueType;
            ReportSize = reportSize;
        }

        public Usage Usage { get; }
        public ReportType ReportType { get; }
        public ValueType ValueType { get; }
        public int ReportSize { get; }
    }
}
