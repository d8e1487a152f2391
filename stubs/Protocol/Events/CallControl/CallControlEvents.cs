// Stand-in for the SDK protocol package's call-control events (a headset asks to end or hold a call) and feature flag.
namespace Fenlario.NET.Sdk.DeviceConnector.Protocol.Events.CallControl
{
    public class EndCallRequestedEvent : EventBase
    {
        public string TransportId { get; set; }
        public string CallId { get; set; }
    }

    public class HoldRequestedEvent : EventBase
    {
        public string TransportId { get; set; }
        public string CallId { get; set; }
    }

    public class CallControlFeatureConfiguration
    {
    }
}
