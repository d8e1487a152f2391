using System.Threading.Tasks;
using Fenlario.DeviceConnector.Devices;
using GNAudio.DeviceApis.DeviceAbstractions;
using GNAudio.DeviceApis.GnProtocol;
using GNAudio.DeviceApis.UsbHidDevices;

namespace Fenlario.DeviceConnector.Domain
{
    public interface IDeviceEventPublisher
    {
        Task DeviceAdded(IDevice device);
        void DeviceRemoved(IDevice device);
        void ButtonInputReceived(DeviceInstanceId deviceInstanceId, InputSwitchEventArgs e);
        void ValueInputReceived(DeviceInstanceId deviceInstanceId, InputDataEventArgs e);
        void GnpPacketReceived(TransportId transportId, GnpPacket packet);
    }
}
