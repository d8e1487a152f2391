/*
 * Tracks plain USB devices reported by a USB scanner, keyed by transport id, and publishes their
 * arrival and removal. StartAsync subscribes to the scanner's added and removed events, starts the
 * scanner and waits for the announcements that began while Start ran. Each added device becomes a
 * UsbDevice and is announced on a background task. A removal drops the tracked entry and publishes
 * it. Devices here are never started, stopped or disposed by the registry.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using GNAudio.DeviceApis.DeviceAbstractions;
using GNAudio.DeviceApis.UsbDeviceInformation;
using GNAudio.DeviceApis.UsbDeviceScanning;
using Fenlario.DeviceConnector.Domain;
using Fenlario.DeviceConnector.Logging;

namespace Fenlario.DeviceConnector.Devices
{
    public sealed class PlainUsbDeviceRegistry : IDeviceRegistry, IDisposable
    {
        private readonly IUsbDeviceScanner usbDeviceScanner;
        private readonly IDeviceEventPublisher eventPublisher;
        private readonly ILogReporter logReporter;

        /// <summary>
        /// Transport id equality ignores case, so two instance ids that differ only in case count
        /// as the same device.
        /// </summary>
        private readonly ConcurrentDictionary<TransportId, UsbDevice> devices;
        private readonly ConcurrentBag<Task> initialDeviceAnnouncements;
        /// <summary>
        /// True only while the scanner's Start call runs; tasks for added events seen then are
        /// recorded so StartAsync can await them.
        /// </summary>
        private bool initialScan;

        /// <summary>
        /// This is a <see cref="IDeviceRegistry"/> for Plain Usb devices.
        /// </summary>
        /// <param name="usbDeviceScanner"></param>
        /// <param name="eventPublisher"></param>
        /// <param name="logReporter"></param>
        public PlainUsbDeviceRegistry(IUsbDeviceScanner usbDeviceScanner, IDeviceEventPublisher eventPublisher, ILogReporter logReporter)
        {
            this.usbDeviceScanner = usbDeviceScanner;
            this.eventPublisher = eventPublisher;
            this.logReporter = logReporter;

            devices = new ConcurrentDictionary<TransportId, UsbDevice>();
            initialDeviceAnnouncements = new ConcurrentBag<Task>();
        }

        /// <summary>
        /// Starts the <see cref="PlainUsbDeviceRegistry"/>.
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public async Task StartAsync(CancellationToken cancellationToken = default)
        {
            usbDeviceScanner.UsbDeviceAdded += OnFenlarioUsbDeviceAdded;
            usbDeviceScanner.UsbDeviceRemoved += OnFenlarioUsbDeviceRemoved;
            initialScan = true;
            usbDeviceScanner.Start();
            // Events raised after Start returns still announce devices, but StartAsync does not
            // wait for them.
            initialScan = false;
            await Task.WhenAll(initialDeviceAnnouncements);
        }

        public void Dispose()
        {
            usbDeviceScanner.UsbDeviceAdded -= OnFenlarioUsbDeviceAdded;
            usbDeviceScanner.UsbDeviceRemoved -= OnFenlarioUsbDeviceRemoved;
            // Only detaches the handlers and stops the scanner; tracked devices stay in the
            // dictionary.
            usbDeviceScanner.Stop();
        }

        /// <summary>
        /// Announces a new <see cref="IDevice"/>.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnFenlarioUsbDeviceAdded(object sender, UsbDeviceEventArgs e)
        {
            var announceDeviceTask = Task.Run(() => AnnounceDevice(e.Device));  // Run in Background to allow for reentrancy
            if (initialScan)
            {
                initialDeviceAnnouncements.Add(announceDeviceTask);
            }
        }

        /// <summary>
        /// Announces a new <see cref="IDevice"/>.
        /// </summary>
        /// <param name="device"></param>
        /// <returns></returns>
        private async Task AnnounceDevice(UsbDeviceInfo device)
        {
            try
            {
                // The transport id is the string value of the instance id, and the description
                // becomes the device name; no serial number is passed.
                var usbDevice = new UsbDevice(new TransportId(device.DeviceInstanceId.Value), device.Description,
                    device.VendorId, device.ProductId);
                // If an equal id is already tracked, the new device is dropped and an error is
                // logged, so the first announcement wins.
                if (devices.TryAdd(usbDevice.TransportId, usbDevice))
                {
                    await eventPublisher.DeviceAdded(usbDevice);
                }
                else
                {
                    await logReporter.Error($"The device with instance ID {device.DeviceInstanceId} could not be added.");
                }
            }
            catch (Exception ex)
            {
                // Failures are logged rather than rethrown, so the background task that StartAsync
                // may await does not fault.
                await logReporter.Error(ex);
            }
        }

        /// <summary>
        /// Announces a deleted <see cref="IDevice"/>.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnFenlarioUsbDeviceRemoved(object sender, UsbDeviceEventArgs e)
        {
            try
            {
                // Built in the same way as in AnnounceDevice, so the removed device's id matches
                // its dictionary key.
                var id = new TransportId(e.Device.DeviceInstanceId.Value);
                if (devices.TryRemove(id, out var device))
                {
                    eventPublisher.DeviceRemoved(device);
                }
                else
                {
                    logReporter.Warning("A USB device was removed that was not in the registry");
                }
            }
            catch (Exception ex)
            {
                logReporter.Error(ex);
            }
        }
        
        public bool TryFindDevice(TransportId id, [MaybeNullWhen(false)] out IDevice device)
        {
            device = null;
            devices.TryGetValue(id, out var foundDevice);
            if (foundDevice is not null)
            {
                device = foundDevice;
            }
            // Returns true only when the id is tracked; otherwise device is left null.
            return device is not null;
        }

        /// <summary>
        /// Returns the device with the given <paramref name="id"/> if discovered otherwise a <see cref="DeviceRemovedException"/> is thrown.
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        /// <exception cref="DeviceRemovedException"></exception>
        public IDevice GetDevice(TransportId id)
        {
            if (!devices.TryGetValue(id, out var device))
            {
                throw new DeviceRemovedException();
            }

            return device;
        }
    }
}
