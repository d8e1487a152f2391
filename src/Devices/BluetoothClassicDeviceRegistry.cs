/*
 * Keeps a concurrent map of Bluetooth Classic devices keyed by transport id, filled from the
 * device hub's add events and from an initial enumeration in StartAsync. Each added device is
 * announced on a thread-pool task that opens a short GNP session to read serial number and product
 * id, then opens a second session with AutoMutex off, wraps it in a BluetoothClassicDevice,
 * registers it, wires its packet and disconnect events, starts it and publishes it. Removal,
 * whether from the hub or from the device's own disconnect, goes through OnDeviceRemoved.
 * StartAsync must run before any device is tracked, and Dispose detaches the hub handlers and
 * disposes the devices still held.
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

    internal sealed class BluetoothClassicDeviceRegistry : IDeviceRegistry, IDisposable
    {
        private readonly ILogReporter logReporter;
        private readonly IBluetoothDeviceHub deviceHub;
        private readonly IDeviceEventPublisher eventPublisher;
        private readonly IGnProtocolOverBluetoothFactory gnpFactory;
        /// <summary>
        /// Shared by thread-pool announcement tasks and hub event handlers, which add, remove and
        /// look up devices at the same time.
        /// </summary>
        private readonly ConcurrentDictionary<TransportId, BluetoothClassicDevice> devices;
        /// <summary>
        /// Holds only the announcement tasks started while initialScan is true, so StartAsync can
        /// wait for the devices present when it began.
        /// </summary>
        private readonly ConcurrentBag<Task> initialDeviceAnnouncements;
        /// <summary>
        /// True only during StartAsync's enumeration loop; DeviceHub_DeviceAdded reads it to decide
        /// whether to keep its task.
        /// </summary>
        bool initialScan;

        public BluetoothClassicDeviceRegistry(ILogReporter logReporter, IBluetoothDeviceHub deviceHub, IDeviceEventPublisher eventPublisher, IGnProtocolOverBluetoothFactory gnpFactory)
        {
            this.logReporter = logReporter;
            this.deviceHub = deviceHub;
            this.eventPublisher = eventPublisher;
            this.gnpFactory = gnpFactory;
            this.devices = new ConcurrentDictionary<TransportId, BluetoothClassicDevice>();
            this.initialDeviceAnnouncements = new ConcurrentBag<Task>();
        }

        public async Task StartAsync(CancellationToken cancellationToken = default)
        {
            // Handlers are attached before enumeration, so a device can reach AnnounceDevice from
            // both paths; if the ids match, the second TryAdd fails and that copy is logged and
            // disposed.
            this.deviceHub.DeviceAdded += this.DeviceHub_DeviceAdded;
            this.deviceHub.DeviceRemoved += this.DeviceHub_DeviceRemoved;
            initialScan = true;
            var addedDevices = await this.deviceHub.GetDevicesAsync(cancellationToken);
            foreach (var device in addedDevices)
            {
                // Each device the hub already knows goes through the same handler as a live add
                // event, so both paths share AnnounceDevice.
                this.DeviceHub_DeviceAdded(this, new DeviceEventArgs<BluetoothDevice>(device));
            }
            initialScan = false;
            // Waits for every announcement started in the loop; AnnounceDevice catches failures
            // from its attach steps, so one bad device does not fault this wait.
            await Task.WhenAll(this.initialDeviceAnnouncements);
        }

        private void DeviceHub_DeviceAdded(object sender, DeviceEventArgs<BluetoothDevice> e)
        {
            // Task.Run returns once the work is queued, so the hub's callback does not wait on the
            // GNP reads.
            var task = Task.Run(() => AnnounceDevice(e.Device));
            if (initialScan)
                initialDeviceAnnouncements.Add(task);
        }

        private async Task AnnounceDevice(BluetoothDevice device)
        {
            try
            {
                // Properties come from a session that GetDeviceProperties disposes before the
                // long-lived session below is opened.
                var (productId, serialNumber) = await this.GetDeviceProperties(device);
                // This session is handed to the device object, which is disposed on removal or
                // right away when TryAdd fails.
                var gnp = await this.gnpFactory.CreateAsync(device, new GnpMutexOptions { AutoMutex = false });
                var btDevice = new BluetoothClassicDevice(device, gnp, serialNumber, productId);
                // Events are wired and Start called only after the map holds the device, so a
                // disconnect raised at once still finds it in OnDeviceRemoved.
                if (this.devices.TryAdd(btDevice.TransportId, btDevice))
                {
                    btDevice.PacketReceived += this.GnpPacketReceived;
                    btDevice.Disconnected += this.BtDevice_Disconnected;
                    btDevice.Start();
                    await this.eventPublisher.DeviceAdded(btDevice);
                }
                else
                {
                    await this.logReporter.Error($"The Bluetooth device {device.Id} could not be added.");
                    btDevice.Dispose();
                }
            }
            catch (Exception ex)
            {
                // A failure in reading properties, opening the session or publishing is logged as
                // a warning with the device name; if publishing fails, the device is already in
                // the map.
                await this.logReporter.Warning(ex, "Failed while trying to attach Bluetooth Classic device " + device.Name);
            }
        }

        /// <summary>
        /// Opens a session with the factory's default options and reads serial number, then product
        /// id, from Address.HS1; the using block disposes the session on return or when a read
        /// throws.
        /// </summary>
        private async Task<ValueTuple<ProductId, SerialNumber>> GetDeviceProperties(BluetoothDevice device)
        {
            using (var gnp = await this.gnpFactory.CreateAsync(device))
            {
                var serialNumber = await gnp.ReadSerialNumber(Address.HS1);
                var productId = await gnp.ReadProductIdAsync(Address.HS1);
                return (productId, serialNumber);
            }
        }

        private void BtDevice_Disconnected(object sender, EventArgs e)
        {
            // Disconnects from senders that are not BluetoothClassicDevice instances are ignored.
            if (sender is not BluetoothClassicDevice device)
                return;
            this.OnDeviceRemoved(device.TransportId);
        }

        private void GnpPacketReceived(object sender, GnProtocolPacketInputEventArgs e)
        {
            try
            {
                // The sender is the device object, whose transport id tags the packet for the
                // publisher.
                if (sender is IDevice device)
                {
                    this.eventPublisher.GnpPacketReceived(device.TransportId, e.Packet);
                }
            }
            catch (Exception ex)
            {
                // A dispatch failure for a packet whose subcommand id is -1 is logged only at
                // debug level, without the exception; any other failure is logged as an error with
                // it.
                if (e.Packet.Subcommand.Id == -1)
                {
                    this.logReporter.Debug("Failed to dispatch raze debug message GNP packet to SDK.");
                }
                else
                {
                    this.logReporter.Error(ex, "Failed to dispatch GNP packet to SDK.");
                }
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
                // TryRemove lets only the first of a hub removal and a device disconnect for the
                // same id do the work; the later one finds nothing and returns.
                if (this.devices.TryRemove(transportId, out var device))
                {
                    // Order is stop, publish removal, detach both handlers, then dispose; an
                    // exception at any step is logged and skips the steps after it.
                    device.Stop();
                    this.eventPublisher.DeviceRemoved(device);
                    device.PacketReceived -= this.GnpPacketReceived;
                    device.Disconnected -= this.BtDevice_Disconnected;
                    device.Dispose();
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
                // A null stored in the map counts as not found.
                return device != null;
            }
            device = default;
            return false;
        }

        public IDevice GetDevice(TransportId id)
        {
            // A missing id surfaces as DeviceRemovedException, not as null.
            if (!this.TryFindDevice(id, out var device))
                throw new DeviceRemovedException();
            return device;
        }

        public void Dispose()
        {
            this.deviceHub.DeviceAdded -= this.DeviceHub_DeviceAdded;
            this.deviceHub.DeviceRemoved -= this.DeviceHub_DeviceRemoved;
            // Devices are stopped and disposed but left in the map, and no removal event is
            // published for them.
            foreach (var device in this.devices.Values)
            {
                device.Stop();
                device.Dispose();
            }
        }
    }
}
