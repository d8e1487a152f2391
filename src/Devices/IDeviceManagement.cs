/*
 * Contract for reaching tracked HID devices by instance ID: looking up a device path, sending
 * output reports, setting and reading feature switches, and starting device tracking.
 */
using GNAudio.DeviceApis.DeviceAbstractions;
using GNAudio.DeviceApis.UsbDeviceInformation;
using System.Threading.Tasks;

namespace Fenlario.DeviceConnector.Devices
{
    public interface IDeviceManagement
    {
        DevicePath GetDevicePath(DeviceInstanceId id);
        Task SendButtonReportAsync(DeviceInstanceId id, Usage usage, bool value);
        void SendArrayValueReport(DeviceInstanceId id, Usage usage, byte[] ba);
        void SetFeatureReport(DeviceInstanceId id, Usage usage, bool value);
        bool GetFeatureReport(DeviceInstanceId id, Usage usage);

        void Start();
    }
}
