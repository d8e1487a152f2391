/*
 * Decides whether a packet may reach a device by looking up the required access level for its
 * subcommand in an allow list.
 */
using GNAudio.DeviceApis.GnProtocol;

namespace Fenlario.DeviceConnector.Gnp
{
    class GnpAllowListAccessControl : IGnpAccessControl
    {
        private IAllowList allowList;

        public GnpAllowListAccessControl(IAllowList allowList)
        {
            this.allowList = allowList;
        }

        public bool IsAllowed(byte[] packet)
        {
            // Only the header is parsed, because the decision needs just the subcommand and the
            // packet type.
            return IsAllowed(GnpPacket.ReadHeader(packet));
        }

        public bool IsAllowed(GnpPacket packet)
        {
            var accessRequired = allowList.GetAccess(packet.Subcommand);

            if (accessRequired == Access.Public)
            {
                return true;
            }

            // PublicReadonly permits read packets only, and every other level denies the packet.
            return accessRequired == Access.PublicReadonly && packet.Type == PacketType.Read;
        }
    }
}
