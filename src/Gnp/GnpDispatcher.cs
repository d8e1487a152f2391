/*
 * Forwards a raw GNP packet to a device after two checks: the transport must map to a device that
 * speaks GNP, and the access policy must allow the packet. A non-GNP target is only logged. A
 * denied packet is answered with a NACK, so the sender still gets a reply.
 */
using System.Threading.Tasks;
using GNAudio.DeviceApis.GnProtocol;
using Fenlario.DeviceConnector.Devices;
using Fenlario.DeviceConnector.Logging;

namespace Fenlario.DeviceConnector.Gnp
{
    class GnpDispatcher : IGnpDispatcher
    {
        private ILogReporter logger;
        private IDeviceRegistry deviceRegistry;
        private IGnpAccessControl gnpAccess;
        private IGnpPublisher gnpPublisher;

        public GnpDispatcher(
            ILogReporter logger,
            IDeviceRegistry deviceRegistry,
            IGnpAccessControl gnpAccess,
            IGnpPublisher gnpPublisher)
        {
            this.logger = logger;
            this.deviceRegistry = deviceRegistry;
            this.gnpAccess = gnpAccess;
            this.gnpPublisher = gnpPublisher;
        }

        public async Task SendGnpPacket(TransportId transportId, byte[] packetData)
        {
            var gnpDevice = deviceRegistry.GetDevice(transportId) as IGnpDevice;

            if (gnpDevice is null)
            {
                // In this case nothing is sent and no NACK is published.
                await logger.Error($"Cannot send GNP command to device {transportId}. It does not support GNP.");
                return;
            }

            var packet = GnpPacket.ReadHeader(packetData);

            if (!gnpAccess.IsAllowed(packet))
            {
                await this.gnpPublisher.PublishNackOf(transportId, packet);
                return;
            }

            // The original bytes are forwarded unchanged; the parsed header served only the access
            // check.
            await gnpDevice.SendCommand(packetData);
        }
    }
}
