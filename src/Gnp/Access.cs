/*
 * Three access levels that an allow list can assign to a GNP subcommand.
 */
namespace Fenlario.DeviceConnector.Gnp
{
    public enum Access
    {
        Public,
        PublicReadonly,
        Private
    }
}
