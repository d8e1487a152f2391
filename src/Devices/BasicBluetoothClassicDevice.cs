/*
 * Represents a Bluetooth Classic device without GNP support. It takes its transport id and name
 * from the BluetoothDevice and uses the Fenlario vendor id. Its attach event reports a Bluetooth
 * connection, with call control as the only feature.
 */
using GNAudio.DeviceApis.Bluetooth.Classic;
using GNAudio.DeviceApis.DeviceAbstractions;
using GNAudio.DeviceApis.GnProtocol;
using GNAudio.DeviceApis.UsbDeviceInformation;
using Fenlario.NET.Sdk.DeviceConnector.Protocol.Events;
using Fenlario.NET.Sdk.DeviceConnector.Protocol.Events.CallControl;
using Connection = Fenlario.NET.Sdk.DeviceConnector.Protocol.Events.Connection;

namespace Fenlario.DeviceConnector.Devices
{
    sealed class BasicBluetoothClassicDevice : Device
    {
        public BasicBluetoothClassicDevice(BluetoothDevice device, SerialNumber serialNumber, ProductId productId) : base(new TransportId(device.Id.Value), device.Name, serialNumber, VendorId.Fenlario, productId)
        {
        }

        public override EventAttach CreateAttachEvent()
        {
            var evt = base.CreateAttachEvent();

            evt.Connection = new Connection()
            {
                Type = ConnectionType.Bluetooth
            };

            // Unlike BluetoothClassicDevice, no Gnp feature is set, so clients see this device as
            // supporting call control only.
            evt.Features = new DeviceFeatureRegistry
            {
                CallControl = new CallControlFeatureConfiguration()
            };

            return evt;
        }
    }
}
