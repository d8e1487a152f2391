/*
 * Describes an attached device by transport ID, name, serial number and vendor and product IDs. It
 * also builds the EventAttach event that announces the device.
 */
using GNAudio.DeviceApis.DeviceAbstractions;
using GNAudio.DeviceApis.UsbDeviceInformation;
using Fenlario.DeviceConnector.Devices;
using Fenlario.NET.Sdk.DeviceConnector.Protocol.Events;


namespace Fenlario.DeviceConnector
{
    public interface IDevice
    {
        TransportId TransportId { get; }
        string Name { get; }
        SerialNumber SerialNumber { get; }
        VendorId VendorId { get; }
        ProductId ProductId { get; }
        EventAttach CreateAttachEvent();
    }
}
