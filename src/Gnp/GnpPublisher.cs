/*
 * Sends device packets to clients in one of two forms, chosen on each call by the "gnp" feature
 * switch. When the switch is on, the packet goes out as a GNP event through IGnpMessagePublisher.
 * When it is off, the packet goes out as HID input on the GnProtocol GnData usage, with the packet
 * bytes as the value. PublishNackOf builds an ACCESS_DENIED NACK and sends it the same way.
 */
using GNAudio.DeviceApis.GnProtocol;
using GNAudio.DeviceApis.UsbDeviceInformation;
using Fenlario.DeviceConnector.Devices;
using Fenlario.NET.Sdk.DeviceConnector.Protocol.Events;
using System.Threading.Tasks;

namespace Fenlario.DeviceConnector.Gnp
{
    class GnpPublisher : IGnpPublisher
    {
        IFeatureSwitchBoard features;
        IGnpMessagePublisher gnpMessagePublisher;
        IEventPublisher eventPublisher;

        public GnpPublisher(IFeatureSwitchBoard features, IGnpMessagePublisher gnpMessagePublisher, IEventPublisher eventPublisher)
        {
            this.features = features;
            this.gnpMessagePublisher = gnpMessagePublisher;
            this.eventPublisher = eventPublisher;
        }

        public Task Publish(TransportId transportId, GnpPacket packet)
        {
            if (features.IsEnabled(FeatureName.Gnp))
            {
                return gnpMessagePublisher.Publish(transportId, packet);
            }
            else
            {
                // The bytes are the same as on the GNP path, but the transport id goes in Id
                // rather than TransportId.
                return eventPublisher.Publish(new EventHidInput
                {
                    Usage = Usage.GnProtocol.GnData.Id,
                    UsagePage = UsagePage.GnProtocol.Id,
                    Id = transportId.Value,
                    Value = packet.GetBytes()
                });
            }
        }

        public Task PublishNackOf(TransportId transportId, GnpPacket request) => Publish(transportId, new GnpPacket(request.Source, request.Destination, request.PacketId, PacketType.NACK, NACKSubcommand.ACCESS_DENIED));
    }
}
