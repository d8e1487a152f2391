// Stand-in for WinRT's Windows.Devices.Enumeration.DeviceInformation, answered from the machine's device files:
// a device by its id, and the call-control interfaces of the devices marked callControl, filtered by an AQS
// query of clauses joined by " AND ", each `property:=value` or `property:~~"value"`.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Stubs;

namespace Windows.Devices.Enumeration
{
    public sealed class DeviceInformation
    {
        /// <summary>The stand-in's own interface class of call-control interfaces.</summary>
        internal static readonly Guid CallControlInterfaceClass = new Guid("5D3F8A61-7C2E-4B9A-9E47-3C1B2A8D6F05");

        private DeviceInformation(string id, string name, IReadOnlyDictionary<string, object> properties)
        {
            Id = id;
            Name = name;
            Properties = properties;
        }

        public string Id { get; }

        public string Name { get; }

        public IReadOnlyDictionary<string, object> Properties { get; }

        /// <summary>
        /// Unlike WinRT, which returns an IAsyncOperation, this gives back an already completed
        /// Task.
        /// </summary>
        public static Task<DeviceInformation> CreateFromIdAsync(string deviceId, IEnumerable<string> additionalProperties)
        {
            var device = SimulatedMachine.Devices().FirstOrDefault(d => string.Equals(d.Id, deviceId, StringComparison.OrdinalIgnoreCase))
                ?? throw new COMException("Element not found. " + deviceId, unchecked((int)0x80070490));
            return Task.FromResult(new DeviceInformation(device.Id, device.Name, Select(PropertiesOf(device), additionalProperties)));
        }

        public static Task<IReadOnlyList<DeviceInformation>> FindAllAsync(string aqsFilter, IEnumerable<string> additionalProperties)
        {
            var clauses = aqsFilter.Split(new[] { " AND " }, StringSplitOptions.RemoveEmptyEntries);
            IReadOnlyList<DeviceInformation> found = SimulatedMachine.Devices()
                .Where(d => d.CallControl)
                .Select(d => (Device: d, Properties: PropertiesOf(d)))
                .Where(i => clauses.All(c => Matches(c.Trim(), i.Properties)))
                .Select(i => new DeviceInformation(
                    $@"\\?\{i.Device.Id.Replace('\\', '#')}#{CallControlInterfaceClass:B}",
                    i.Device.Name,
                    Select(i.Properties, additionalProperties)))
                .ToList();
            return Task.FromResult(found);
        }

        // A device's properties, with those of its call-control interface.
        private static Dictionary<string, object> PropertiesOf(DeviceFile device)
        {
            var containerId = Guid.TryParse(device.ContainerId, out var id) ? id : Guid.Empty;
            return new Dictionary<string, object>
            {
                ["System.Devices.DeviceInstanceId"] = device.Id,
                ["System.Devices.ContainerId"] = containerId,
                ["System.Devices.Aep.ContainerId"] = containerId,
                ["System.Devices.InterfaceClassGuid"] = CallControlInterfaceClass,
                ["System.Devices.InterfaceEnabled"] = device.CallControl
            };
        }

        private static IReadOnlyDictionary<string, object> Select(Dictionary<string, object> properties, IEnumerable<string> names)
        {
            return names.ToDictionary(n => n, n => properties.TryGetValue(n, out var value) ? value : null);
        }

        private static bool Matches(string clause, Dictionary<string, object> properties)
        {
            var contains = clause.Contains(":~~");
            var parts = clause.Split(new[] { contains ? ":~~" : ":=" }, 2, StringSplitOptions.None);
            var wanted = parts[1].Trim('"').Replace("System.StructuredQueryType.Boolean#", "");
            wanted = Guid.TryParse(wanted, out var guid) ? guid.ToString() : wanted;
            properties.TryGetValue(parts[0], out var value);
            var actual = value?.ToString();
            return contains
                ? actual?.IndexOf(wanted, StringComparison.OrdinalIgnoreCase) >= 0
                : string.Equals(actual, wanted, StringComparison.OrdinalIgnoreCase);
        }
    }
}
