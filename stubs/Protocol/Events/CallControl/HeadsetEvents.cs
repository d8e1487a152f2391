// Stand-in for the SDK protocol's call-control events that carry a headset's requests and mute changes to the SDK.
namespace Fenlario.NET.Sdk.DeviceConnector.Protocol.Events.CallControl
{
    public class AnswerCallRequestedEvent : EventBase
    {
        public string TransportId { get; set; }
        public string CallId { get; set; }
    }

    public class RejectCallRequestedEvent : EventBase
    {
        public string TransportId { get; set; }
        public string CallId { get; set; }
    }

    public class ResumeRequestedEvent : EventBase
    {
        public string TransportId { get; set; }
        public string CallId { get; set; }
    }

    public class MuteChangedEvent : EventBase
    {
        public string TransportId { get; set; }
        public bool Muted { get; set; }
    }
}
