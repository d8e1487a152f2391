/*
 * Represents a Bluetooth Classic device reached over GNP. Start subscribes to the protocol's event
 * and reply packets and re-raises both through PacketReceived; Stop unsubscribes. SendCommand
 * parses client bytes into a packet and sends it. One IO failure is turned into a Disconnected
 * event plus a DeviceRemovedException. The attach event reports a Bluetooth connection with GNP
 * and call control features.
 */
using System;
using System.Threading.Tasks;
using GNAudio.DeviceApis.Bluetooth.Classic;
using GNAudio.DeviceApis.DeviceAbstractions;
using GNAudio.DeviceApis.GnProtocol;
using GNAudio.DeviceApis.UsbDeviceInformation;
using Fenlario.DeviceConnector.Gnp;
using Fenlario.NET.Sdk.DeviceConnector.Protocol.Events;
using Fenlario.NET.Sdk.DeviceConnector.Protocol.Events.CallControl;
using Connection = Fenlario.NET.Sdk.DeviceConnector.Protocol.Events.Connection;

namespace Fenlario.DeviceConnector.Devices
{
    sealed class BluetoothClassicDevice : Device, IGnpDevice, IDevice, IDisposable
    {
        /// <summary>
        /// Owned by this device: Dispose disposes it.
        /// </summary>
        private IGnProtocol gnProtocol;
        public event EventHandler<GnProtocolPacketInputEventArgs> PacketReceived;
        public event EventHandler Disconnected;

        public BluetoothClassicDevice(BluetoothDevice device, IGnProtocol gnProtocol, SerialNumber serialNumber, ProductId productId) : base (new TransportId(device.Id.Value), device.Name, serialNumber, VendorId.Fenlario, productId)
        {
            this.gnProtocol = gnProtocol;
        }

        public void Start()
        {
            // Event packets and reply packets share one handler, so subscribers receive both
            // through the same PacketReceived event.
            gnProtocol.GnProtocolEventPacketReceived += GnpPacketReceived;
            gnProtocol.GnProtocolReplyPacketReceived += GnpPacketReceived;
        }

        /// <summary>
        /// Leaves gnProtocol undisposed; Dispose handles that separately.
        /// </summary>
        internal void Stop()
        {
            gnProtocol.GnProtocolEventPacketReceived -= GnpPacketReceived;
            gnProtocol.GnProtocolReplyPacketReceived -= GnpPacketReceived;
        }

        public override EventAttach CreateAttachEvent()
        {
            var evt = base.CreateAttachEvent();

            evt.Connection = new Connection() { Type = ConnectionType.Bluetooth };

            evt.Features = new DeviceFeatureRegistry()
            {
                Gnp = new GnpFeatureConfiguration(),
                CallControl = new CallControlFeatureConfiguration(),
            };

            return evt;
        }

        private void GnpPacketReceived(object sender, GnProtocolPacketInputEventArgs e)
        {
            // The sender becomes this device, so handlers see the device rather than the protocol
            // object.
            PacketReceived?.Invoke(this, e);
        }

        public async Task SendCommand(byte[] commandData)
        {
            try
            {
                // Only the IOException with this HResult is caught; any other failure, including
                // one from GnpPacket.Read, goes to the caller unchanged.
                var packet = GnpPacket.Read(commandData);
                await gnProtocol.SendGnProtocolPacketAsync(packet);
            }
            catch (System.IO.IOException e) when (e.HResult == -2146232800)
            {
                // Subscribers hear about the disconnect before the exception is thrown.
                Disconnected?.Invoke(this, EventArgs.Empty);
                throw new DeviceRemovedException(); // Propagate known exception type, caught elsewhere
            }
        }

        public void Dispose()
        {
            gnProtocol.Dispose();
        }
    }
}
