/*
 * A transport id whose value is a USB device instance id.
 */
using GNAudio.DeviceApis.DeviceAbstractions;
using GNAudio.DeviceApis.UsbDeviceInformation;

namespace Fenlario.DeviceConnector.Devices
{
    internal class UsbTransportId : TransportId
    {
        public UsbTransportId(DeviceInstanceId usbDeviceInstanceId)
            : base(usbDeviceInstanceId.Value)
        {
        }

        /// <summary>
        /// Text is parsed through UsbDeviceInstanceId.Parse, so that parser decides what input is
        /// accepted.
        /// </summary>
        public static UsbTransportId Parse(string input)
        {
            return new UsbTransportId(UsbDeviceInstanceId.Parse(input));
        }
    }
}
