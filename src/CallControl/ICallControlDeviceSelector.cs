/*
 * Resolves a transport ID to a call-control device; CallControlHandler calls it when creating a
 * session for a new transport.
 */
using System.Threading.Tasks;
using Fenlario.DeviceConnector.CallControl.CallControlDevices;
using Fenlario.DeviceConnector.Devices;

namespace Fenlario.DeviceConnector.CallControl
{
    internal interface ICallControlDeviceSelector
    {
        Task<ICallControlDevice> GetCallControlDevice(TransportId transportId);
    }
}
