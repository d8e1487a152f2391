/*
 * Tracks HID devices reported by a USB scanner, keyed by transport id, and routes report reads and
 * writes to the matching device. StartAsync subscribes to the scanner's added and removed events
 * and starts the scanner. Each added device is wrapped, started and announced on a background
 * task, and announcements that begin during the initial scan are awaited by StartAsync. A removal
 * stops the tracked device, publishes the removal and disposes the device. Report methods look up
 * the device and the top-level collection that carries the usage, and they throw if either is
 * missing.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GNAudio.DeviceApis.DeviceAbstractions;
using GNAudio.DeviceApis.UsbDeviceInformation;
using GNAudio.DeviceApis.UsbDeviceScanning;
using GNAudio.DeviceApis.UsbHidDevices;
using GNAudio.DeviceApis.UsbHidDevices.Descriptors;
using Fenlario.DeviceConnector.Domain;
using Fenlario.DeviceConnector.Logging;
using Microsoft.Extensions.Logging.Abstractions;


namespace Fenlario.DeviceConnector.Devices
{
    internal sealed class HidDeviceRegistry : IHidDeviceRegistry, IDisposable
    {
        private readonly IUsbDeviceScanner usbDeviceScanner;
        private readonly IDeviceEventPublisher eventPublisher;
        private readonly ILogReporter logReporter;

        /// <summary>
        /// Transport id equality ignores case, so instance ids that differ only in case share one
        /// entry.
        /// </summary>
        private readonly ConcurrentDictionary<TransportId, UsbHidDevice> devices;
        /// <summary>
        /// Holds the announcement tasks started while the scanner's Start call runs; StartAsync
        /// awaits all of them.
        /// </summary>
        private readonly ConcurrentBag<Task> initialDeviceAnnouncements;
        /// <summary>
        /// Set only around the scanner's Start call, so that added events raised inside it have
        /// their tasks recorded.
        /// </summary>
        private bool initialScan;

        public HidDeviceRegistry(IUsbDeviceScanner usbDeviceScanner, IDeviceEventPublisher eventPublisher, ILogReporter logReporter)
        {
            this.usbDeviceScanner = usbDeviceScanner;
            this.eventPublisher = eventPublisher;
            this.logReporter = logReporter;
            devices = new ConcurrentDictionary<TransportId, UsbHidDevice>();
            initialDeviceAnnouncements = new ConcurrentBag<Task>();
        }

        /// <summary>
        /// Starts the <see cref="IHidDeviceRegistry"/>.
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public async Task StartAsync(CancellationToken cancellationToken = default)
        {
            usbDeviceScanner.UsbHidDeviceAdded += OnFenlarioUsbHidDeviceAdded;
            usbDeviceScanner.UsbHidDeviceRemoved += OnFenlarioUsbHidDeviceRemoved;
            initialScan = true;
            usbDeviceScanner.Start();
            // Added events raised after Start returns still announce devices, but StartAsync does
            // not wait for them.
            initialScan = false;
            await Task.WhenAll(initialDeviceAnnouncements);
        }

        public void Dispose()
        {
            usbDeviceScanner.UsbHidDeviceAdded -= OnFenlarioUsbHidDeviceAdded;
            usbDeviceScanner.UsbHidDeviceRemoved -= OnFenlarioUsbHidDeviceRemoved;
            usbDeviceScanner.Stop();
            // Stops each tracked device and then disposes it, which also disposes its underlying
            // HID device.
            foreach (var device in devices.Values)
            {
                device.Stop();
                device.Dispose();
            }
        }

        /// <summary>
        /// Announces a new <see cref="IDevice"/>.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnFenlarioUsbHidDeviceAdded(object sender, UsbHidDeviceEventArgs e)
        {
            var announceDeviceTask = Task.Run(() => AnnounceDevice(e.Device));    // Run in Background to allow for reentrancy
            // Only tasks started while initialScan is set are recorded; later announcements are
            // not tracked.
            if (initialScan)
            {
                initialDeviceAnnouncements.Add(announceDeviceTask);
            }
        }

        /// <summary>
        /// Announces a new <see cref="IDevice"/>.
        /// </summary>
        /// <param name="deviceInfo"></param>
        /// <returns></returns>
        private async Task AnnounceDevice(UsbHidDeviceInfo deviceInfo)
        {
            try
            {
                // "new-up" a new UsbHidDevice
                // Layer perspective violation - we instantiate a UsbHidDevice instead of getting one from the usb scanner
                var usbHidDevice = new GNAudio.DeviceApis.UsbHidDevices.UsbHidDevice(NullLogger.Instance, deviceInfo);
                // The descriptor is read from the device's top-level collections at this point and
                // is later used for the attach event and the GNP check.
                var hidDescriptor = HidDescriptor.For(usbHidDevice.TopLevelCollections);
                var hidDevice = new UsbHidDevice(eventPublisher, logReporter, usbHidDevice, hidDescriptor);
                // TryAdd fails if a device with an equal transport id is already tracked. In that
                // case the new wrapper is disposed without being started, and the existing entry
                // stays in place.
                if (devices.TryAdd(hidDevice.TransportId, hidDevice))
                {
                    hidDevice.Start();
                    await eventPublisher.DeviceAdded(hidDevice);
                }
                else
                {
                    await logReporter.Error($"The device with instance ID {usbHidDevice.DeviceInstanceId} could not be added.");
                    hidDevice.Dispose();
                }
            }
            catch (DeviceDisconnectedException)
            {
            }
            catch (Exception ex)
            {
                // Any other failure during construction, start or publishing is logged rather than
                // rethrown, so the background task does not fault.
                await logReporter.Error(ex);
            }
        }

        /// <summary>
        /// Announces a deleted <see cref="IDevice"/>.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnFenlarioUsbHidDeviceRemoved(object sender, UsbHidDeviceEventArgs e)
        {
            try
            {
                // The id is built from the instance id in the same way as in the UsbHidDevice
                // constructor, so it matches the key the device was added under.
                var id = new UsbTransportId(e.Device.DeviceInstanceId);
                if (devices.TryRemove(id, out var device))
                {
                    // Stop detaches the device's input handlers and closes its collections before
                    // the removal is published; the device is disposed last.
                    device.Stop();
                    eventPublisher.DeviceRemoved(device);
                    device.Dispose();
                }
                else
                {
                    logReporter.Warning("An untracked device was removed");
                }
            }
            catch (Exception ex)
            {
                logReporter.Error(ex);
            }
        }

        /// <summary>
        /// Throws DeviceRemovedException for an untracked id, and the unsupported-usage exception
        /// if no collection has the usage in an output report.
        /// </summary>
        public Task SendButtonReportAsync(UsbTransportId id, Usage usage, bool value)
        {
            return
                GetTopLevelCollection(id, ReportType.Output, usage)!
                    .SetOutputSwitchAsync(usage, value);
        }


        public void SendArrayValueReport(UsbTransportId id, Usage usage, byte[] ba)
        {
            GetTopLevelCollection(id, ReportType.Output, usage)!
                .SetOutputData(usage, ba);
        }


        public void SetFeatureReport(UsbTransportId id, Usage usage, bool value)
        {
            GetTopLevelCollection(id, ReportType.Feature, usage)!
                .SetFeatureSwitch(usage, value);
        }

        public bool GetFeatureReport(UsbTransportId id, Usage usage)
        {
            return
                GetTopLevelCollection(id, ReportType.Feature, usage)!
                    .GetFeatureSwitch(usage);
        }


        /// <summary>
        /// Any failure, such as an untracked id or a device without a suitable collection, yields
        /// null instead of throwing.
        /// </summary>
        public DevicePath? GetDevicePath(UsbTransportId id)
        {
            try
            {
                return GenerateDevicePath(devices[id].Device);
            }
            catch (Exception)
            {
                return null;
            }
        }


        private static DevicePath GenerateDevicePath(IUsbHidDevice device)
        {
            // Prefers the collection whose main usage page is GnProtocol, then Telephony, then
            // Consumer. A device with none of these throws ArgumentException, which GetDevicePath
            // turns into null.
            var topLevelCollection = device.TopLevelCollections
                .FirstOrDefault(x => x.MainUsagePage == UsagePage.GnProtocol);

            topLevelCollection ??= device.TopLevelCollections
                .FirstOrDefault( x=> x.MainUsagePage == UsagePage.Telephony) 
               ?? device.TopLevelCollections.FirstOrDefault(x => x.MainUsagePage == UsagePage.Consumer) 
               ?? throw new ArgumentException("The HID device has no telephony support");

            return topLevelCollection.DevicePath;
        }

        private ITopLevelCollection? GetTopLevelCollection(UsbTransportId id, ReportType reportType, Usage usage)
        {
            // This method never returns null, because a missing collection throws instead, and the
            // null-forgiving operators at the callers depend on that.
            return GetUsbHidDevice(id).GetTopLevelCollection(reportType, usage)
                ?? throw HidReportDescriptorException.UnsupportedUsage(usage);
        }

        private UsbHidDevice GetUsbHidDevice(TransportId id)
        {
            if (!devices.TryGetValue(id, out var device))
            {
                throw new DeviceRemovedException();
            }

            return device;
        }

        public bool TryFindDevice(TransportId id, [MaybeNullWhen(false)] out IDevice device)
        {
            device = null;
            devices.TryGetValue(id, out var foundDevice);
            if (foundDevice is not null)
            {
                device = foundDevice;
            }
            return device is not null;
        }

        public IDevice GetDevice(TransportId id)
        {
            return GetUsbHidDevice(id);
        }
    }
}
