/*
 * Wraps a Bluetooth LE device and its GNP session as a connector device whose transport id is
 * built from the hub device id. Start subscribes to both event and reply packets from the session
 * and re-raises them as PacketReceived with this object as sender; Stop unsubscribes, and Dispose
 * releases the session. SendCommand parses raw bytes into a GNP packet and sends it over the
 * session.
 */
namespace Fenlario.DeviceConnector.Devices
{
    using System;
    using System.Threading.Tasks;
    using Gnp;
    using NET.Sdk.DeviceConnector.Protocol.Events;
    using NET.Sdk.DeviceConnector.Protocol.Events.CallControl;
    using GNAudio.DeviceApis.Bluetooth.Le;
    using GNAudio.DeviceApis.DeviceAbstractions;
    using GNAudio.DeviceApis.GnProtocol;

    internal sealed class BluetoothLeDevice : Device, IGnpDevice
    {
        /// <summary>
        /// Owned by this device and released in Dispose.
        /// </summary>
        private IGnProtocol gnp;
        public event EventHandler<GnProtocolPacketInputEventArgs> PacketReceived;

        /// <summary>
        /// The vendor id is the same library constant for every LE device.
        /// </summary>
        public BluetoothLeDevice(GNAudio.DeviceApis.Bluetooth.Le.BluetoothLeDevice device, IGnProtocol gnp, SerialNumber serialNumber, ProductId productId)
            : base(new TransportId(device.Id.Value), device.Name, serialNumber, GNAudio.DeviceApis.UsbDeviceInformation.VendorId.Fenlario, productId)
        {
            this.gnp = gnp;
        }

        public void Start()
        {
            // Event and reply packets share one handler, so PacketReceived subscribers get both
            // kinds through the same event.
            this.gnp.GnProtocolEventPacketReceived += this.GnpPacketReceived;
            this.gnp.GnProtocolReplyPacketReceived += this.GnpPacketReceived;
        }

        internal void Stop()
        {
            this.gnp.GnProtocolEventPacketReceived -= this.GnpPacketReceived;
            this.gnp.GnProtocolReplyPacketReceived -= this.GnpPacketReceived;
        }

        public override EventAttach CreateAttachEvent()
        {
            var evnt = base.CreateAttachEvent();
            // The attach event reports a BT connection and lists GNP and call control features.
            evnt.Connection = new Connection
            {
                Type = ConnectionType.BT
            };
            evnt.Features = new DeviceFeatureRegistry
            {
                Gnp = new GnpFeatureConfiguration(),
                CallControl = new CallControlFeatureConfiguration()
            };

            return evnt;
        }

        private void GnpPacketReceived(object sender, GnProtocolPacketInputEventArgs e)
        {
            // The sender becomes this device so registry handlers can read its transport id.
            this.PacketReceived?.Invoke(this, e);
        }

        public async Task SendCommand(byte[] commandData)
        {
            // Any exception from GnpPacket.Read reaches the caller before anything is sent.
            var gnpPacket = GnpPacket.Read(commandData);
            await this.gnp.SendGnProtocolPacketAsync(gnpPacket);
        }

        public void Dispose()
        {
            // Does not unsubscribe from the session; the registry calls Stop before Dispose.
            gnp.Dispose();
        }
    }
}
