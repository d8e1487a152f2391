using Fenlario.DeviceConnector.Devices;

namespace Fenlario.DeviceConnector.CallControl
{
    internal sealed class DeviceCallId
    {
        public DeviceCallId(TransportId transportId, string callId)
        {
            TransportId = transportId;
            CallId = callId;
        }

        public TransportId TransportId { get; }

        public string CallId { get; }
    }
}
