/*
 * Passes raw byte fragments for one USB transport into the PacketStream base, which reads them
 * with RawPacketDataReader; InstanceId records which transport the stream serves.
 */
using Fenlario.DeviceConnector.Devices;
using GNAudio.DeviceApis.GnProtocol;

namespace Fenlario.DeviceConnector.Gnp
{
    class SdkPacketStream : PacketStream
    {
        public UsbTransportId InstanceId { get; }

        public SdkPacketStream(UsbTransportId instanceId) : base(RawPacketDataReader.Instance)
        {
            InstanceId = instanceId;
        }

        public void AddFragment(byte[] data)
        {
            OnDataReceived(data);
        }
    }
}
