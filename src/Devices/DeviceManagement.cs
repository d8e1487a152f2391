/*
 * Tracks connected USB HID devices by instance ID, forwards their arrival, removal and input to an
 * event publisher, and routes output and feature reports back to them. Start hooks the scanner's
 * four events and then starts the scanner. Each HID arrival builds a device and a started
 * DeviceContext, stores the context in a concurrent map and publishes the device with its HID
 * descriptor. Plain USB arrivals and removals are published directly. Report methods look up the
 * context by ID and use the first top-level collection that declares the usage. Dispose unhooks
 * the scanner, stops it and stops every tracked context.
 */
using GNAudio.DeviceApis.DeviceAbstractions;
using GNAudio.DeviceApis.UsbDeviceInformation;
using GNAudio.DeviceApis.UsbDeviceScanning;
using GNAudio.DeviceApis.UsbHidDevices;
using GNAudio.DeviceApis.UsbHidDevices.Descriptors;
using Fenlario.DeviceConnector.Domain;
using Fenlario.DeviceConnector.Logging;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;

namespace Fenlario.DeviceConnector.Devices
{
    public class DeviceManagement : IDeviceManagement, IDisposable
    {
        /// <summary>
        /// Holds one started context per tracked HID device; it is filled on HID arrival, emptied
        /// on HID removal, and read by every report call and path lookup.
        /// </summary>
        private ConcurrentDictionary<DeviceInstanceId, DeviceContext> deviceContexts = new ConcurrentDictionary<DeviceInstanceId, DeviceContext>();
        private ILogReporter logReporter;
        private IUsbDeviceScanner usbDeviceScanner;
        private readonly IDeviceEventPublisher eventPublisher;

        public DeviceManagement(IUsbDeviceScanner usbDeviceScanner, IDeviceEventPublisher eventPublisher, ILogReporter logReporter)
        {
            this.usbDeviceScanner = usbDeviceScanner;
            this.eventPublisher = eventPublisher;
            this.logReporter = logReporter;
        }

        public void Start()
        {
            // HID events create and drop device contexts, while the plain USB events below are
            // only republished.
            usbDeviceScanner.UsbHidDeviceAdded += OnFenlarioUsbHidDeviceAdded;
            usbDeviceScanner.UsbHidDeviceRemoved += OnFenlarioUsbHidDeviceRemoved;

            usbDeviceScanner.UsbDeviceAdded += OnFenlarioUsbDeviceAdded;
            usbDeviceScanner.UsbDeviceRemoved += OnFenlarioUsbDeviceRemoved;

            // Handlers are attached before scanning starts, so devices found when scanning begins
            // raise them as well.
            usbDeviceScanner.StartAsync();
        }

        public void Dispose()
        {
            usbDeviceScanner.UsbHidDeviceAdded -= OnFenlarioUsbHidDeviceAdded;
            usbDeviceScanner.UsbHidDeviceRemoved -= OnFenlarioUsbHidDeviceRemoved;

            usbDeviceScanner.UsbDeviceAdded -= OnFenlarioUsbDeviceAdded;
            usbDeviceScanner.UsbDeviceRemoved -= OnFenlarioUsbDeviceRemoved;

            usbDeviceScanner.Stop();
            // Contexts are stopped but stay in the map, still carrying this class's input
            // handlers.
            foreach (var deviceContext in deviceContexts.Values)
            {
                deviceContext.Stop();
            }
        }

        private void OnFenlarioUsbDeviceAdded(object sender, UsbDeviceEventArgs e)
        {
            // Publisher exceptions are logged here so they do not propagate back into the
            // scanner's event raise.
            try
            {
                eventPublisher.DeviceAdded(e.Device);
            }
            catch (Exception ex)
            {
                logReporter.Error(ex);
            }
        }

        private void OnFenlarioUsbDeviceRemoved(object sender, UsbDeviceEventArgs e)
        {
            try
            {
                eventPublisher.DeviceRemoved(e.Device);
            }
            catch (Exception ex)
            {
                logReporter.Error(ex);
            }
        }

        private void OnFenlarioUsbHidDeviceAdded(object sender, UsbHidDeviceEventArgs e)
        {
            var deviceInfo = e.Device;
            try
            {
                // The device gets a no-op logger, and failures in this handler are reported
                // through logReporter instead.
                var device = new UsbHidDevice(Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance, deviceInfo);
                var deviceContext = new DeviceContext(logReporter, device);
                // Handlers are attached before Start so that input arriving once the collections
                // open is forwarded. Forwarding only needs the sender's instance ID, not a map
                // entry, so it works even before TryAdd runs.
                deviceContext.ButtonInputReceived += OnButtonInputReceived;
                deviceContext.ValueArrayInputReceived += OnValueArrayInputReceived;
                deviceContext.Start();

                // The descriptor is built from the already-opened collections and published
                // alongside the device information.
                var hidDescriptor = HidDescriptor.For(device.TopLevelCollections);

                // The context is already started before this point. If the ID is already tracked,
                // the new context is stopped again, an error is logged and the added event is still
                // published.
                if (!deviceContexts.TryAdd(device.DeviceInstanceId, deviceContext))
                {
                    deviceContext.Stop();
                    logReporter.Error($"The device with instance ID {device.DeviceInstanceId} could not be added.");
                }

                eventPublisher.DeviceAdded(deviceInfo, hidDescriptor);
            }
            catch (Exception ex)
            {
                logReporter.Error(ex);
            }
        }

        private void OnFenlarioUsbHidDeviceRemoved(object sender, UsbHidDeviceEventArgs e)
        {
            try
            {
                var deviceInfo = e.Device;
                // When the ID is not tracked, only a warning is logged and no removal event is
                // published.
                if (!deviceContexts.TryRemove(deviceInfo.DeviceInstanceId, out var deviceContext))
                {
                    logReporter.Warning("An untracked device was removed");
                    return;
                }

                // Stop detaches the context from its collections, so no further input reaches the
                // handlers that are removed next.
                deviceContext.Stop();
                deviceContext.ButtonInputReceived -= OnButtonInputReceived;
                deviceContext.ValueArrayInputReceived -= OnValueArrayInputReceived;

                eventPublisher.DeviceRemoved(deviceInfo);
            }
            catch (Exception ex)
            {
                logReporter.Error(ex);
            }
        }

        private void OnButtonInputReceived(object sender, InputSwitchEventArgs e)
        {
            try
            {
                // The sender is the DeviceContext that raised the input again, passing itself as
                // the sender.
                var deviceContext = sender as DeviceContext;
                eventPublisher.ButtonInputReceived(deviceContext.DeviceInstanceId, e);
            }
            catch (Exception ex)
            {
                logReporter.Error(ex);
            }
        }

        private void OnValueArrayInputReceived(object sender, InputDataEventArgs e)
        {
            try
            {
                var deviceContext = sender as DeviceContext;
                eventPublisher.ValueInputReceived(deviceContext.DeviceInstanceId, e);
            }
            catch (Exception ex)
            {
                logReporter.Error(ex);
            }
        }

        /// <summary>
        /// This is the only awaitable report path; the array, set-feature and get-feature calls
        /// return directly from the chosen collection.
        /// </summary>
        public Task SendButtonReportAsync(DeviceInstanceId id, Usage usage, bool value)
        {
            return GetTopLevelCollection(id, ReportType.Output, usage).SetOutputSwitchAsync(usage, value);
        }

        public void SendArrayValueReport(DeviceInstanceId id, Usage usage, byte[] ba)
        {
            GetTopLevelCollection(id, ReportType.Output, usage)
                .SetOutputData(usage, ba);
        }

        public void SetFeatureReport(DeviceInstanceId id, Usage usage, bool value)
        {
            GetTopLevelCollection(id, ReportType.Feature, usage).SetFeatureSwitch(usage, value);
        }

        public bool GetFeatureReport(DeviceInstanceId id, Usage usage)
        {
            return GetTopLevelCollection(id, ReportType.Feature, usage).GetFeatureSwitch(usage);
        }

        public DevicePath GetDevicePath(DeviceInstanceId instanceId)
        {
            try
            {
                // The indexer throws for an untracked ID, and GenerateDevicePath throws when no
                // collection qualifies; both cases end in the catch and yield null.
                var deviceContext = deviceContexts[instanceId];
                return GenerateDevicePath(deviceContext.Device);
            }
            catch (Exception)
            {
                return null;
            }
        }

        private DevicePath GenerateDevicePath(IUsbHidDevice device)
        {
            // Collections are tried in the order GnProtocol, Telephony, Consumer. For example, a
            // device with a Consumer collection listed before a Telephony one yields the Telephony
            // collection's path.
            var tlcWithTelephonySupport = device.TopLevelCollections.FirstOrDefault(x => x.MainUsagePage == UsagePage.GnProtocol);

            if (tlcWithTelephonySupport == null)
                tlcWithTelephonySupport = device.TopLevelCollections.FirstOrDefault(x => x.MainUsagePage == UsagePage.Telephony);
            if (tlcWithTelephonySupport == null)
                tlcWithTelephonySupport = device.TopLevelCollections.FirstOrDefault(x => x.MainUsagePage == UsagePage.Consumer);

            if (tlcWithTelephonySupport == null)
                throw new ArgumentException("The HID device has no telephony support");

            return tlcWithTelephonySupport.DevicePath;
        }

        /// <summary>
        /// Throws DeviceRemovedException for an untracked ID. Returns the first collection that
        /// declares the usage for the given report type, or throws HidReportDescriptorException if
        /// none does.
        /// </summary>
        private ITopLevelCollection GetTopLevelCollection(DeviceInstanceId id, ReportType reportType, Usage usage)
        {
            var device = GetDeviceContext(id).Device;
            if (device == null)
                return null;
            // WithUsage filters by report type and usage; when several collections declare the
            // usage, the first in TopLevelCollections order is used.
            var topLevelCollection = device.TopLevelCollections.WithUsage(reportType, usage).FirstOrDefault();
            return topLevelCollection ?? throw HidReportDescriptorException.UnsupportedUsage(usage);
        }

        private DeviceContext GetDeviceContext(DeviceInstanceId id)
        {
            if (!deviceContexts.TryGetValue(id, out var deviceContext))
            {
                throw new DeviceRemovedException();
            }

            return deviceContext;
        }
    }
}
