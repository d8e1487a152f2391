/*
 * Tracks Bluetooth LE devices reported by the LE hub, keyed by transport id. Each added device is
 * announced on the thread pool: a short GNP session reads serial number and product id, then a
 * second session with AutoMutex off is handed to a BluetoothLeDevice, which is registered, wired
 * to forward packets, started and published. StartAsync enumerates existing devices through the
 * same add handler and waits for those announcements. Removal comes only from the hub's event,
 * which stops, publishes, detaches and disposes the device; Dispose detaches the hub and disposes
 * remaining devices.
 */
namespace Fenlario.DeviceConnector.Devices
{
    using System;
    using System.Collections.Concurrent;
    using System.Threading;
    using System.Threading.Tasks;
    using Gnp;
    using GNAudio.DeviceApis.Bluetooth.Le;
    using GNAudio.DeviceApis.DeviceAbstractions;
    using GNAudio.DeviceApis.GnProtocol;
    using GNAudio.DeviceApis.GnProtocol.Bluetooth.Le;
    using Logging;
    using NET.Sdk.DeviceConnector.Protocol.Events;
    using Domain;

    internal sealed class BluetoothLeDeviceRegistry : IDeviceRegistry, IDisposable
    {
        private readonly ILogReporter logReporter;
        private readonly IBluetoothLeDeviceHub deviceHub;
        private readonly IDeviceEventPublisher eventPublisher;
        private readonly IGnProtocolOverBluetoothLeFactory gnpFactory;
        /// <summary>
        /// Shared by thread-pool announcement tasks and hub event handlers, which use it at the
        /// same time.
        /// </summary>
        private readonly ConcurrentDictionary<TransportId, BluetoothLeDevice> devices;
        /// <summary>
        /// Holds only tasks started while initialScan is true, so StartAsync can wait for the
        /// devices present at start.
        /// </summary>
        private readonly ConcurrentBag<Task> initialDeviceAnnouncements;
        /// <summary>
        /// True only during StartAsync's enumeration loop.
        /// </summary>
        bool initialScan;

        public BluetoothLeDeviceRegistry(ILogReporter logReporter, IBluetoothLeDeviceHub deviceHub, IDeviceEventPublisher eventPublisher, IGnProtocolOverBluetoothLeFactory gnpFactory)
        {
            this.logReporter = logReporter;
            this.deviceHub = deviceHub;
            this.eventPublisher = eventPublisher;
            this.gnpFactory = gnpFactory;
            this.devices = new ConcurrentDictionary<TransportId, BluetoothLeDevice>();
            this.initialDeviceAnnouncements = new ConcurrentBag<Task>();
        }

        public async Task StartAsync(CancellationToken cancellationToken = default)
        {
            this.deviceHub.DeviceAdded += this.DeviceHub_DeviceAdded;
            this.deviceHub.DeviceRemoved += this.DeviceHub_DeviceRemoved;
            initialScan = true;
            // Existing devices go through the live add handler, so both paths share
            // AnnounceDevice.
            var addedDevices = await this.deviceHub.GetDevicesAsync(cancellationToken);
            foreach (var device in addedDevices)
            {
                this.DeviceHub_DeviceAdded(this, new DeviceEventArgs<GNAudio.DeviceApis.Bluetooth.Le.BluetoothLeDevice>(device));
            }
            initialScan = false;
            // Waits for every announcement started during the scan; AnnounceDevice catches
            // failures from its attach steps.
            await Task.WhenAll(this.initialDeviceAnnouncements);
        }

        private void DeviceHub_DeviceAdded(object sender, DeviceEventArgs<GNAudio.DeviceApis.Bluetooth.Le.BluetoothLeDevice> e)
        {
            // Task.Run returns once the work is queued, so the hub callback does not wait on GNP
            // reads.
            var task = Task.Run(() => AnnounceDevice(e.Device));
            if (initialScan)
                initialDeviceAnnouncements.Add(task);
        }

        private async Task AnnounceDevice(GNAudio.DeviceApis.Bluetooth.Le.BluetoothLeDevice device)
        {
            try
            {
                // The property session is disposed inside GetDeviceProperties before the
                // long-lived session is created.
                var (productId, serialNumber) = await this.GetDeviceProperties(device);
                var gnp = await this.gnpFactory.Create(device, new GnpMutexOptions { AutoMutex = false });
                var btDevice = new BluetoothLeDevice(device, gnp, serialNumber, productId);
                // Packets are wired and Start called only once the device is in the map; on a
                // duplicate id the new device, and with it its session, is disposed.
                if (this.devices.TryAdd(btDevice.TransportId, btDevice))
                {
                    btDevice.PacketReceived += this.GnpPacketReceived;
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
                // Attach failures are logged at error level with the device name, and the device
                // is not published.
                await this.logReporter.Error(ex, "Failed while trying to attach Bluetooth LE device " + device.Name);
            }
        }

        private async Task<ValueTuple<ProductId, SerialNumber>> GetDeviceProperties(GNAudio.DeviceApis.Bluetooth.Le.BluetoothLeDevice device)
        {
            // Uses the factory's default options, not the AutoMutex-off options of the device's
            // own session; the using block disposes it on return or when a read throws.
            using (var gnp = await this.gnpFactory.Create(device))
            {
                var serialNumber = await gnp.ReadSerialNumber(Address.HS1);
                var productId = await gnp.ReadProductIdAsync(Address.HS1);
                return (productId, serialNumber);
            }
        }

        private void GnpPacketReceived(object sender, GnProtocolPacketInputEventArgs e)
        {
            try
            {
                // The sender is the device object, whose transport id tags the packet.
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

        private void DeviceHub_DeviceRemoved(object sender, DeviceEventArgs<GNAudio.DeviceApis.Bluetooth.Le.BluetoothLeDevice> e)
        {
            try
            {
                // The map key is rebuilt from the hub device id, the same value BluetoothLeDevice
                // builds its transport id from.
                var transportId = new TransportId(e.Device.Id.Value);
                // TryRemove handles a repeated removal for an id only once; an id not in the map
                // only logs a warning.
                if (this.devices.TryRemove(transportId, out var device))
                {
                    // Stop detaches the session's packet events before the removal is published,
                    // so no more packets are forwarded; the registry handler is then detached and
                    // the session disposed.
                    device.Stop();
                    this.eventPublisher.DeviceRemoved(device);
                    device.PacketReceived -= this.GnpPacketReceived;
                    device.Dispose();
                }
                else
                {
                    this.logReporter.Warning("An untracked device was removed");
                }
            }
            catch (Exception ex)
            {
                this.logReporter.Error(ex);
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
            // A missing id surfaces as DeviceRemovedException.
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
