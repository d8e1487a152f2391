/*
 * A single check, IsFenlarioDirectInstalled, answered as a bool.
 */
namespace Fenlario.DeviceConnector.SystemComm.FenlarioDirect
{
    public interface IFenlarioDirectHelper
    {
        bool IsFenlarioDirectInstalled();
    }
}
