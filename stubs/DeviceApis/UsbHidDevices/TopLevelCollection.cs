// Stand-in for a HID top-level collection of GNAudio.DeviceApis.UsbHidDevices: input comes from the simulated
// machine's `hid` input lines while it is open; output and feature writes go to host.log.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using GNAudio.DeviceApis.DeviceAbstractions;
using GNAudio.DeviceApis.UsbDeviceInformation;
using GNAudio.DeviceApis.UsbHidDevices.Descriptors;
using Stubs;

namespace GNAudio.DeviceApis.UsbHidDevices
{
    public interface ITopLevelCollection
    {
        event EventHandler<InputSwitchEventArgs> SwitchInputReceived;
        event EventHandler<InputDataEventArgs> DataInputReceived;

        UsagePage MainUsagePage { get; }
        DevicePath DevicePath { get; }

        void Open();
        void Close();
        ReportDescriptor GetDescriptor();
        Task SetOutputSwitchAsync(Usage usage, bool value);
        void SetOutputData(Usage usage, byte[] data);
        Task SetOutputDataAsync(Usage usage, byte[] data);
        void SetFeatureSwitch(Usage usage, bool value);
        bool GetFeatureSwitch(Usage usage);
    }

    internal sealed class TopLevelCollection : ITopLevelCollection
    {
        private static readonly List<TopLevelCollection> OpenCollections = new List<TopLevelCollection>();

        private readonly string deviceId;
        private readonly ReportDescriptor descriptor;
        private readonly Dictionary<Usage, bool> features = new Dictionary<Usage, bool>();

        public event EventHandler<InputSwitchEventArgs> SwitchInputReceived;
        public event EventHandler<InputDataEventArgs> DataInputReceived;

        static TopLevelCollection()
        {
            SimulatedMachine.OnInput("hid", OnInputLine);
        }

        public TopLevelCollection(string deviceId, CollectionFile collection)
        {
            this.deviceId = deviceId;
            MainUsagePage = new UsagePage(collection.UsagePage);
            DevicePath = new DevicePath(collection.Path);
            descriptor = new ReportDescriptor(collection);
        }

        public UsagePage MainUsagePage { get; }
        public DevicePath DevicePath { get; }

        public ReportDescriptor GetDescriptor() => descriptor;

        public void Open()
        {
            if (!IsAttached())
            {
                throw new DeviceDisconnectedException();
            }
            lock (OpenCollections)
            {
                if (!OpenCollections.Contains(this))
                {
                    OpenCollections.Add(this);
                }
            }
        }

        public void Close()
        {
            lock (OpenCollections)
            {
                OpenCollections.Remove(this);
            }
        }

        public Task SetOutputSwitchAsync(Usage usage, bool value) => Task.Run(() => Write("hid-output", ReportType.Output, usage, new[] { value ? (byte)1 : (byte)0 }));

        public void SetOutputData(Usage usage, byte[] data) => Write("hid-output", ReportType.Output, usage, data);

        public Task SetOutputDataAsync(Usage usage, byte[] data) => Task.Run(() => SetOutputData(usage, data));

        public void SetFeatureSwitch(Usage usage, bool value)
        {
            lock (features)
            {
                Write("hid-feature", ReportType.Feature, usage, new[] { value ? (byte)1 : (byte)0 });
                features[usage] = value;
            }
        }

        /// <summary>The device keeps the last value written to a feature; it is off before that.</summary>
        public bool GetFeatureSwitch(Usage usage)
        {
            Check(ReportType.Feature, usage);
            lock (features)
            {
                return features.TryGetValue(usage, out var value) && value;
            }
        }

        private void Write(string kind, ReportType reportType, Usage usage, byte[] data)
        {
            Check(reportType, usage);
            SimulatedMachine.Log($"{kind} {deviceId} 0x{usage.UsagePage.Id:x4} 0x{usage.Id:x4} {SimulatedMachine.Hex(data)}");
        }

        private void Check(ReportType reportType, Usage usage)
        {
            if (descriptor.Find(reportType, usage) == null)
            {
                throw HidReportDescriptorException.UnsupportedUsage(usage);
            }
            if (!IsAttached())
            {
                throw new DeviceRemovedException();
            }
        }

        private bool IsAttached() => SimulatedMachine.Devices().Any(d => string.Equals(d.Id, deviceId, StringComparison.OrdinalIgnoreCase));

        // hid <device-id> <usagePage> <usage> <hex>
        private static void OnInputLine(string[] words)
        {
            var usage = Usage.Get(ParseNumber(words[2]), ParseNumber(words[3]));
            var data = SimulatedMachine.FromHex(words.Length > 4 ? words[4] : "");
            TopLevelCollection[] open;
            lock (OpenCollections)
            {
                open = OpenCollections.Where(c => string.Equals(c.deviceId, words[1], StringComparison.OrdinalIgnoreCase)).ToArray();
            }

            foreach (var collection in open)
            {
                var capability = collection.descriptor.Find(ReportType.Input, usage);
                if (capability == null)
                {
                    continue;
                }
                if (capability.IsSwitch)
                {
                    collection.SwitchInputReceived?.Invoke(collection, new InputSwitchEventArgs(usage, data.Any(b => b != 0)));
                }
                else
                {
                    collection.DataInputReceived?.Invoke(collection, new InputDataEventArgs(usage, data));
                }
            }
        }

        private static int ParseNumber(string text)
        {
            return text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                ? int.Parse(text.Substring(2), NumberStyles.HexNumber)
                : int.Parse(text);
        }
    }
}
