// One test a job, through the program as Program joins it: call control of a headset through the OS's VoIP calls.
using Xunit;
using static DeviceConnector.Tests.Connector;

namespace DeviceConnector.Tests
{
    public class CallControlJobTests
    {
        private static object Call(string action, string callId) => new { action, transportId = HeadsetId, callId };

        private static Connector Started() => new Connector().Add("headset", Headset()).WithHeadsetMic().Start();

        [Fact]
        public void PlacesAnOutgoingCallHoldsResumesAndEndsItRelayingTheHeadsetsRequests()
        {
            using var c = Started();

            c.Send(Call("startCall", "out"));
            // The associated device is the headset's call-control interface id as FindAllAsync
            // builds it: the instance id with backslashes turned to # after \\?\. Only the
            // WithOptions request logs device ids here, since the plain one logs "-".
            c.WaitHost(@"call-request outgoing out \\?\USB#VID_0B0E&PID_24C8#HS0001#");
            c.WaitHost("call-notify active out");
            // The line names the context; with no third word the coordinator would pick the newest
            // live call instead.
            c.Input("call hold out");
            c.Wait("holdRequested", e => e.Is("transportId", HeadsetId) && e.Is("callId", "out"));
            // The headset's request only raises an event, so `held` appears in host.log only after
            // the connector is told to hold.
            c.Send(Call("hold", "out"));
            c.WaitHost("call-notify held out");
            c.Input("call resume out");
            c.Wait("resumeRequested", e => e.Is("callId", "out"));
            c.Send(Call("resume", "out"));
            c.WaitHost("call-notify active out");
            c.Input("call end out");
            c.Wait("endCallRequested", e => e.Is("callId", "out"));
            c.Send(Call("endCall", "out"));

            c.WaitHost("call-notify ended out");
        }

        [Fact]
        public void SignalsIncomingCallsThatAreAcceptedOrRejectedRelayingTheHeadsetsAnswers()
        {
            using var c = Started();

            c.Send(new { action = "signalIncomingCall", transportId = HeadsetId, callId = "in1", ringTimeoutMs = 30000 });
            c.WaitHost("call-request incoming in1");
            c.Input("call answer in1");
            c.Wait("answerCallRequested", e => e.Is("transportId", HeadsetId) && e.Is("callId", "in1"));
            c.Send(Call("acceptIncomingCall", "in1"));
            c.WaitHost("call-notify accepted in1");

            c.Send(new { action = "signalIncomingCall", transportId = HeadsetId, callId = "in2", ringTimeoutMs = 30000 });
            c.WaitHost("call-request incoming in2");
            c.Input("call reject in2");
            c.Wait("rejectCallRequested", e => e.Is("callId", "in2"));
            c.Send(Call("rejectIncomingCall", "in2"));
            // A rejected incoming call is expected to be reported as ended. That removes in2 from
            // the coordinator's live calls and leaves in1 to be ended next.
            c.WaitHost("call-notify ended in2");
            c.Send(Call("endCall", "in1"));

            c.WaitHost("call-notify ended in1");
        }

        [Fact]
        public void MutesAndUnmutesAndRelaysTheHeadsetsMuteChanges()
        {
            using var c = Started();
            c.Send(Call("mute", "talk"));
            // Muting before any call has started is expected to fail with this error log.
            c.WaitLog("error", "No active call session found");
            c.Send(Call("startCall", "talk"));
            c.WaitHost("call-notify active talk");

            c.Send(Call("mute", "talk"));
            c.WaitHost("mute-notify on");
            c.Send(Call("unmute", "talk"));
            c.WaitHost("mute-notify off");
            // `mute off` comes back as MuteStateChanged with Muted false, which the connector is
            // expected to relay for the headset's transport.
            c.Input("mute off");
            c.Wait("muteChanged", e => e.Is("transportId", HeadsetId) && e.Is("muted", false));
            // A mute change of the microphone endpoint itself is expected to come out as a
            // muteChanged as well.
            c.Input($"endpoint-mute {MicId} on");

            c.Wait("muteChanged", e => e.Is("muted", true));
        }
    }
}
