using System.Threading.Tasks;
using Fenlario.DeviceConnector.CallControl.ApiAdapter;
using Fenlario.NET.Sdk.DeviceConnector.Protocol.Events.CallControl;
using Windows.ApplicationModel.Calls;

namespace Fenlario.DeviceConnector.CallControl
{
    internal class CallOnHold : ICall
    {
        private readonly IPhoneCall call;
        private readonly ICallContext context;
        private readonly IEventPublisher eventPublisher;

        public CallOnHold(DeviceCallId callId, IPhoneCall call, ICallContext context, IEventPublisher eventPublisher)
        {
            this.call = call;
            this.context = context;
            this.eventPublisher = eventPublisher;

            CallId = callId;
            call.EndRequested += CallEndRequested;
            call.ResumeRequested += CallResumeRequested;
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
            StopListeningForHeadsetResponse();
            call.NotifyCallEnded();
        }

        public void Hold()
        {
            throw CallStateError.CannotHoldNotActive();
        }

        public void Resume()
        {
            StopListeningForHeadsetResponse();
            call.NotifyCallActive();
            context.SetStateToActive(call);
        }

        private void CallEndRequested(IPhoneCall sender, CallStateChangeEventArgs args)
        {
            this.eventPublisher.Publish(new EndCallRequestedEvent
            {
                TransportId = this.CallId.TransportId.Value,
                CallId = this.CallId.CallId
            });
        }

        private void CallResumeRequested(IPhoneCall sender, CallStateChangeEventArgs args)
        {
            this.eventPublisher.Publish(new ResumeRequestedEvent
            {
                TransportId = this.CallId.TransportId.Value,
                CallId = this.CallId.CallId
            });
        }

        private void StopListeningForHeadsetResponse()
        {
            call.EndRequested -= CallEndRequested;
            call.ResumeRequested -= CallResumeRequested;
        }
    }
}
