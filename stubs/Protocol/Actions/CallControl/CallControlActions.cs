// Stand-in for the SDK protocol package's call-control actions: what the softphone tells the program about its calls.
namespace Fenlario.NET.Sdk.DeviceConnector.Protocol.Actions.CallControl
{
    public abstract class CallControlActionBase : ActionBase
    {
        public string TransportId { get; set; }
        public string CallId { get; set; }
    }

    public class StartCallAction : CallControlActionBase
    {
    }

    public class SignalIncomingCallAction : CallControlActionBase
    {
        public int RingTimeoutMs { get; set; }
    }

    public class EndCallAction : CallControlActionBase
    {
    }

    public class AcceptIncomingCallAction : CallControlActionBase
    {
    }

    public class RejectIncomingCallAction : CallControlActionBase
    {
    }

    public class MuteAction : CallControlActionBase
    {
    }

    public class UnmuteAction : CallControlActionBase
    {
    }

    public class HoldAction : CallControlActionBase
    {
    }

    public class ResumeAction : CallControlActionBase
    {
    }
}
