/*
 * Represents a plain USB device with no serial number, whose attach event reports a USB connection
 * and an empty HID usage list.
 */
using System;
using GNAudio.DeviceApis.DeviceAbstractions;
using GNAudio.DeviceApis.UsbDeviceInformation;
using Fenlario.NET.Sdk.DeviceConnector.Protocol.Events;

namespace Fenlario.DeviceConnector.Devices
{
    internal class UsbDevice : Device
    {
        public UsbDevice(TransportId transportId, string name, VendorId vendorId, ProductId productId)
            : base(transportId, name, null, vendorId, productId)
        {
        }

        public override EventAttach CreateAttachEvent()
        {
            var attachEvent = base.CreateAttachEvent();
            attachEvent.Connection = new Connection
            {
                Type = ConnectionType.Usb
            };
            // Plain USB devices expose no HID usages, so the descriptor is an empty array.
            attachEvent.Descriptor = Array.Empty<Fenlario.NET.Sdk.DeviceConnector.Protocol.Events.HidUsage>();
            return attachEvent;
        }
    }
}
