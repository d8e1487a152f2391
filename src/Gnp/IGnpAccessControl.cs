/*
 * Decides whether a GNP packet, as raw bytes or parsed, may pass.
 */
using GNAudio.DeviceApis.GnProtocol;

namespace Fenlario.DeviceConnector.Gnp
{
    interface IGnpAccessControl
    {
        bool IsAllowed(byte[] packet);
        bool IsAllowed(GnpPacket packet);
    }
}
