/*
 * Tracks Bluetooth Classic devices without opening a GNP session: each device the hub reports, at
 * start or later, is wrapped in a BasicBluetoothClassicDevice whose serial number is parsed from
 * its Bluetooth address and whose product id comes from the hub device, then stored by transport
 * id and published. StartAsync subscribes to hub events, enumerates current devices through the
 * same add handler and waits for those announcements. Hub removal events drop the map entry and
 * publish the removal. Dispose only detaches the hub handlers.
 */
namespace Fenlario.DeviceConnector.Devices
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Threading;
    using System.Threading.Tasks;
    using Gnp;
    using GNAudio.DeviceApis.Bluetooth.Classic;
    using GNAudio.DeviceApis.DeviceAbstractions;
    using GNAudio.DeviceApis.GnProtocol;
    using GNAudio.DeviceApis.GnProtocol.Bluetooth.Classic;
    using Logging;
    using NET.Sdk.DeviceConnector.Protocol.Events;
    using Domain;

    internal sealed class BluetoothClassicNoGnpDeviceRegistry : IDeviceRegistry, IDisposable
    {
        private readonly ILogReporter logReporter;
        private readonly IBluetoothDeviceHub deviceHub;
        private readonly IDeviceEventPublisher eventPublisher;
        /// <summary>
        /// Entries hold no GNP session, so neither removal nor Dispose stops or disposes them.
        /// </summary>
        private readonly ConcurrentDictionary<TransportId, BasicBluetoothClassicDevice> devices;
        /// <summary>
        /// Collects only the tasks started during the initial scan.
        /// </summary>
        private readonly ConcurrentBag<Task> initialDeviceAnnouncements;
        /// <summary>
        /// Set only while StartAsync loops over the devices the hub already has.
        /// </summary>
        bool initialScan;

        public BluetoothClassicNoGnpDeviceRegistry(ILogReporter logReporter, IBluetoothDeviceHub deviceHub, IDeviceEventPublisher eventPublisher)
        {
            this.logReporter = logReporter;
            this.deviceHub = deviceHub;
            this.eventPublisher = eventPublisher;
            this.devices = new ConcurrentDictionary<TransportId, BasicBluetoothClassicDevice>();
            this.initialDeviceAnnouncements = new ConcurrentBag<Task>();
        }

        public async Task StartAsync(CancellationToken cancellationToken = default)
        {
            this.deviceHub.DeviceAdded += this.DeviceHub_DeviceAdded;
            this.deviceHub.DeviceRemoved += this.DeviceHub_DeviceRemoved;
            initialScan = true;
            // Existing devices take the same path as live add events.
            var addedDevices = await this.deviceHub.GetDevicesAsync(cancellationToken);
            foreach (var device in addedDevices)
            {
                this.DeviceHub_DeviceAdded(this, new DeviceEventArgs<BluetoothDevice>(device));
            }
            initialScan = false;
            // Completes once every announcement started during the scan has finished.
            await Task.WhenAll(this.initialDeviceAnnouncements);
        }

        private void DeviceHub_DeviceAdded(object sender, DeviceEventArgs<BluetoothDevice> e)
        {
            // Runs the announcement on the thread pool; the task is kept only while initialScan is
            // true.
            var task = Task.Run(() => AnnounceDevice(e.Device));
            if (initialScan)
                initialDeviceAnnouncements.Add(task);
        }

        private async Task AnnounceDevice(BluetoothDevice device)
        {
            try
            {
                // Spaces are removed from the address text before parsing, so a text of "12 34 56"
                // is parsed as "123456"; a parse failure lands in the catch below and the device
                // is not registered.
                var serialNumber = SerialNumber.Parse(device.Address.ToString().Replace(" ", ""));
                var btDevice = new BasicBluetoothClassicDevice(device, serialNumber, device.ProductId);
                // A duplicate transport id is logged as an error and the new wrapper is dropped.
                if (this.devices.TryAdd(btDevice.TransportId, btDevice))
                {
                    await this.eventPublisher.DeviceAdded(btDevice);
                }
                else
                {
                    await this.logReporter.Error($"The Bluetooth device {device.Id} could not be added.");
                }
            }
            catch (Exception ex)
            {
                // Parse and publish failures are logged as warnings with the device name.
                await this.logReporter.Warning(ex, "Failed while trying to attach Bluetooth Classic device " + device.Name);
            }
        }
        /// <summary>
        /// Routes a disconnect from a BluetoothClassicDevice sender to OnDeviceRemoved by its
        /// transport id; any other sender is ignored.
        /// </summary>
        private void BtDevice_Disconnected(object sender, EventArgs e)
        {
            if (sender is not BluetoothClassicDevice device)
                return;
            this.OnDeviceRemoved(device.TransportId);
        }

        /// <summary>
        /// Forwards a packet from a device sender to the publisher, tagged with its transport id,
        /// and logs dispatch failures as errors.
        /// </summary>
        private void GnpPacketReceived(object sender, GnProtocolPacketInputEventArgs e)
        {
            try
            {
                if (sender is IDevice device)
                {
                    this.eventPublisher.GnpPacketReceived(device.TransportId, e.Packet);
                }
            }
            catch (Exception ex)
            {
                this.logReporter.Error(ex, "Failed to dispatch GNP packet to SDK.");
            }
        }

        private void DeviceHub_DeviceRemoved(object sender, DeviceEventArgs<BluetoothDevice> e)
        {
            // The map key is rebuilt from the hub device id.
            var deviceId = new TransportId(e.Device.Id.Value);
            this.OnDeviceRemoved(deviceId);
        }

        private void OnDeviceRemoved(TransportId transportId)
        {
            try
            {
                // Only the first removal for an id publishes; an unknown id is ignored without a
                // log.
                if (this.devices.TryRemove(transportId, out var device))
                {
                    this.eventPublisher.DeviceRemoved(device);
                }
            }
            catch (Exception e)
            {
                this.logReporter.Error(e);
            }
        }

        public bool TryFindDevice(TransportId id, [System.Diagnostics.CodeAnalysis.MaybeNullWhen(false)] out IDevice device)
        {
            if (this.devices.TryGetValue(id, out var tryDevice))
            {
                device = tryDevice;
                // A null map entry counts as not found.
                return device != null;
            }
            device = default;
            return false;
        }

        public IDevice GetDevice(TransportId id)
        {
            // A missing id is reported as DeviceRemovedException.
            if (!this.TryFindDevice(id, out var device))
                throw new DeviceRemovedException();
            return device;
        }

        public void Dispose()
        {
            // Tracked devices stay in the map and no removal is published for them.
            this.deviceHub.DeviceAdded -= this.DeviceHub_DeviceAdded;
            this.deviceHub.DeviceRemoved -= this.DeviceHub_DeviceRemoved;
        }
    }
}
