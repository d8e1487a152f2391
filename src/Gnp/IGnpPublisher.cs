/*
 * Same two members as IGnpMessagePublisher: publish a packet for a transport, or a NACK of a
 * request.
 */
using System.Threading.Tasks;
using Fenlario.DeviceConnector.Devices;
using GNAudio.DeviceApis.GnProtocol;

namespace Fenlario.DeviceConnector.Gnp
{
    interface IGnpPublisher
    {
        Task Publish(TransportId transportId, GnpPacket packet);
        Task PublishNackOf(TransportId transportId, GnpPacket request);
    }
}
