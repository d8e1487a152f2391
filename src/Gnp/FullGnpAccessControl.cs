/*
 * Grants every GNP packet, raw or parsed, without inspecting it.
 */
using GNAudio.DeviceApis.GnProtocol;

namespace Fenlario.DeviceConnector.Gnp
{
    class FullGnpAccessControl : IGnpAccessControl
    {
        public bool IsAllowed(byte[] packet)
        {
            return true;
        }

        public bool IsAllowed(GnpPacket packet)
        {
            return true;
        }
    }
}
