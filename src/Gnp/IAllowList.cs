/*
 * Looks up which Access level a given GNP subcommand is granted.
 */
using GNAudio.DeviceApis.GnProtocol;

namespace Fenlario.DeviceConnector.Gnp
{
    interface IAllowList
    {
        Access GetAccess(Subcommand subcommand);
    }
}
