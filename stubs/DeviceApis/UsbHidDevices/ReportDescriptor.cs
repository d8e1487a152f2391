// Stand-in for the HID report descriptor of GNAudio.DeviceApis.UsbHidDevices.Descriptors, built from a collection's
// items in the simulated device file: each item is one report with one capability.
using System;
using System.Collections.Generic;
using System.Linq;
using GNAudio.DeviceApis.UsbDeviceInformation;
using Stubs;

namespace GNAudio.DeviceApis.UsbHidDevices.Descriptors
{
    public sealed class ReportDescriptor
    {
        private readonly List<Report> reports;

        internal ReportDescriptor(CollectionFile collection)
        {
            // An item without its own usage page is on the collection's page.
            reports = collection.Items.Select(i => new Report(
                (ReportType)Enum.Parse(typeof(ReportType), i.Report, true),
                new ReportCapability(Usage.Get(i.UsagePage != 0 ? i.UsagePage : collection.UsagePage, i.Usage), i.Switch, i.Absolute, i.Size))).ToList();
            OutputReports = new ReportList(reports.Where(r => r.ReportType == ReportType.Output));
        }

        public ReportList OutputReports { get; }

        public IEnumerable<Report> GetAllReports() => reports;

        internal ReportCapability Find(ReportType reportType, Usage usage)
        {
            return reports.Where(r => r.ReportType == reportType).SelectMany(r => r.Capabilities).FirstOrDefault(c => c.Usage == usage);
        }
    }

    public sealed class ReportList
    {
        private readonly List<Report> reports;

        internal ReportList(IEnumerable<Report> reports)
        {
            this.reports = reports.ToList();
        }

        public Report GetReportWithUsage(Usage usage)
        {
            return reports.FirstOrDefault(r => r.Capabilities.Any(c => c.Usage == usage)) ?? throw HidReportDescriptorException.UnsupportedUsage(usage);
        }
    }

    public sealed class Report
    {
        internal Report(ReportType reportType, params ReportCapability[] capabilities)
        {
            ReportType = reportType;
            Capabilities = capabilities;
            Size = new ReportSize(capabilities.Sum(c => c.Size.TotalBytes));
        }

        public ReportType ReportType { get; }
        public IReadOnlyList<ReportCapability> Capabilities { get; }
        public ReportSize Size { get; }
    }

    public sealed class ReportCapability
    {
        internal ReportCapability(Usage usage, bool isSwitch, bool isAbsolute, int size)
        {
            Usage = usage;
            IsSwitch = isSwitch;
            IsAbsolute = isAbsolute;
            Size = new ReportSize(size);
        }

        public Usage Usage { get; }
        public bool IsSwitch { get; }
        public bool IsAbsolute { get; }
        public ReportSize Size { get; }
    }

    public sealed class ReportSize
    {
        internal ReportSize(int totalBytes)
        {
            TotalBytes = totalBytes;
        }

        public int TotalBytes { get; }
    }

    public class HidReportDescriptorException : Exception
    {
        private HidReportDescriptorException(string message)
            : base(message)
        {
        }

        public static HidReportDescriptorException UnsupportedUsage(Usage usage)
        {
            return new HidReportDescriptorException($"The usage {usage} is not in the report descriptor.");
        }
    }
}
