/*
 * Supplies an IGnpAccessControl that callers then use to check GNP packets.
 */
namespace Fenlario.DeviceConnector.Gnp
{
    interface IGnpAccessControlFactory
    {
        IGnpAccessControl Create();
    }
}
