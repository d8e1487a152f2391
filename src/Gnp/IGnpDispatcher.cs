/*
 * Sends a GNP packet, given as bytes, to the transport with that id.
 */
using System.Threading.Tasks;
using Fenlario.DeviceConnector.Devices;

namespace Fenlario.DeviceConnector.Gnp
{
    interface IGnpDispatcher
    {
        Task SendGnpPacket(TransportId transportId, byte[] packetData);
    }
}
