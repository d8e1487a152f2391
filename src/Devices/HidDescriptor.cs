/*
 * Flattens every capability of every report in a device's top-level collections into a list of
 * HidUsage entries. The resulting descriptor can then be enumerated or checked for the GnData
 * usage. For builds the list once, and the descriptor is only read after that.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using GNAudio.DeviceApis.UsbDeviceInformation;
using GNAudio.DeviceApis.UsbHidDevices;

namespace Fenlario.DeviceConnector.Devices
{
    public class HidDescriptor : IEnumerable<HidUsage>
    {
        private readonly IReadOnlyList<HidUsage> usages;

        public HidDescriptor(IReadOnlyList<HidUsage> usages)
        {
            this.usages = usages;
        }

        public static HidDescriptor For(IEnumerable<ITopLevelCollection> topLevelCollections)
        {
            var hidUsages = new List<HidUsage>();
            foreach (var topLevelCollection in topLevelCollections)
            {
                foreach (var report in topLevelCollection.GetDescriptor().GetAllReports())
                {
                    foreach (var capability in report.Capabilities)
                    {
                        var hidFunctionValueType = capability.IsAbsolute
                            ? ValueType.Absolute
                            : ValueType.Relative;
                        // Switch capabilities are recorded with a report size of 1, while other
                        // capabilities use their size in total bytes; for example, a two-byte
                        // value gives 2.
                        var reportSize = capability.IsSwitch ? 1 : capability.Size.TotalBytes;
                        var hidUsage = new HidUsage(report.ReportType, capability.Usage, hidFunctionValueType,
                            reportSize);
                        hidUsages.Add(hidUsage);
                    }
                }
            }

            return new HidDescriptor(hidUsages);
        }

        internal bool HasGnpSupport()
        {
            // Returns true as soon as any usage, of any report type, is GnData; an empty
            // descriptor gives false.
            return usages.Any(d => d.Usage == Usage.GnProtocol.GnData);
        }

        public IEnumerator<HidUsage> GetEnumerator()
        {
            return usages.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
