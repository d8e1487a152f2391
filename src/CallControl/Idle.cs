using System.Threading.Tasks;

namespace Fenlario.DeviceConnector.CallControl
{
    internal class Idle : ICall
    {
        public Idle(DeviceCallId callId)
        {
            CallId = callId;
        }

        public DeviceCallId CallId { get; }

        public Task AcceptIncomingCall()
        {
            throw CallStateError.CannotAcceptNotIncoming();
        }

        public void RejectIncomingCall()
        {
            throw CallStateError.CannotRejectNotIncoming();
        }

        public void End()
        {
            throw CallStateError.CannotEndNotStarted();
        }

        public void Hold()
        {
            throw CallStateError.CannotHoldNotActive();
        }

        public void Resume()
        {
            throw CallStateError.CannotResumeNotOnHold();
        }
    }
}
