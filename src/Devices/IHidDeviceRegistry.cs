using System.Threading.Tasks;
using GNAudio.DeviceApis.UsbDeviceInformation;

namespace Fenlario.DeviceConnector.Devices
{
    internal interface IHidDeviceRegistry : IDeviceRegistry
    {
        Task SendButtonReportAsync(UsbTransportId id, Usage usage, bool value);
        void SendArrayValueReport(UsbTransportId id, Usage usage, byte[] ba);
        void SetFeatureReport(UsbTransportId id, Usage usage, bool value);
        bool GetFeatureReport(UsbTransportId id, Usage usage);
        DevicePath GetDevicePath(UsbTransportId id);
    }
}
