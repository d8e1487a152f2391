using GNAudio.DeviceApis.DeviceAbstractions;
using GNAudio.DeviceApis.UsbDeviceInformation;
using Fenlario.NET.Sdk.DeviceConnector.Protocol.Events;

namespace Fenlario.DeviceConnector.Devices
{
    /// <summary>
    /// A device as the SDK knows it: its identity, and the attach event that announces it.
    /// </summary>
    internal abstract class Device : IDevice
    {
        protected Device(TransportId transportId, string name, SerialNumber serialNumber, VendorId vendorId, ProductId productId)
        {
            TransportId = transportId;
            Name = name;
            SerialNumber = serialNumber;
            VendorId = vendorId;
            ProductId = productId;
        }

        public TransportId TransportId { get; }
        public string Name { get; }
        public SerialNumber SerialNumber { get; }
        public VendorId VendorId { get; }
        public ProductId ProductId { get; }

        public virtual EventAttach CreateAttachEvent()
        {
            return new EventAttach
            {
                Id = TransportId.Value,
                Name = Name,
                SerialNumber = SerialNumber?.Value,
                VendorId = VendorId.Id,
                ProductId = ProductId.Id
            };
        }
    }
}
