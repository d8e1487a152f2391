/*
 * Wraps GNP packets into EventGnpInput events that carry the transport id and the packet bytes,
 * and builds ACCESS_DENIED NACK replies to requests.
 */
using Fenlario.DeviceConnector.Devices;
using Fenlario.NET.Sdk.DeviceConnector.Protocol.Events;
using System.Threading.Tasks;
using GNAudio.DeviceApis.GnProtocol;
using GNAudio.DeviceApis.UsbDeviceInformation;

namespace Fenlario.DeviceConnector.Gnp
{
    class GnpMessagePublisher : IGnpMessagePublisher
    {
        IEventPublisher eventPublisher;

        public GnpMessagePublisher(IEventPublisher eventPublisher)
        {
            this.eventPublisher = eventPublisher;
        }

        public async Task Publish(TransportId transportId, GnpPacket packet)
        {
            await eventPublisher.Publish(new EventGnpInput
            {
                TransportId = transportId.Value,
                CommandData = packet.GetBytes()
            });
        }

        /// <summary>
        /// The NACK goes back to the request's source, from its destination, with its packet id;
        /// the type and subcommand change.
        /// </summary>
        public Task PublishNackOf(TransportId transportId, GnpPacket request) => Publish(transportId, new GnpPacket(request.Source, request.Destination, request.PacketId, PacketType.NACK, NACKSubcommand.ACCESS_DENIED));
    }
}
