/*
 * Sends raw GNP command bytes to a device as an awaitable task.
 */
using System.Threading.Tasks;

namespace Fenlario.DeviceConnector.Gnp
{
    interface IGnpDevice
    {
        Task SendCommand(byte[] commandData);
    }
}
