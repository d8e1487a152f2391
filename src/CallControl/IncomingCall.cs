using System.Threading.Tasks;
using Fenlario.DeviceConnector.CallControl.ApiAdapter;
using Fenlario.NET.Sdk.DeviceConnector.Protocol.Events.CallControl;
using Windows.ApplicationModel.Calls;

namespace Fenlario.DeviceConnector.CallControl
{
    internal class IncomingCall : ICall
    {
        private readonly IPhoneCall call;
        private readonly ICallContext context;
        private readonly IEventPublisher eventPublisher;

        public IncomingCall(DeviceCallId callId, IPhoneCall call, ICallContext context, IEventPublisher eventPublisher)
        {
            this.call = call;
            this.context = context;
            this.eventPublisher = eventPublisher;

            CallId = callId;
            call.AnswerRequested += CallAnswerRequested;
            call.RejectRequested += CallRejectRequested;
        }

        public DeviceCallId CallId { get; }

        public Task AcceptIncomingCall()
        {
            StopListeningForHeadsetResponse();
            call.NotifyCallAccepted(VoipPhoneCallMedia.Audio);
            context.SetStateToActive(call);
            return Task.CompletedTask;
        }

        public void RejectIncomingCall()
        {
            End();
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
            throw CallStateError.CannotResumeNotOnHold();
        }

        private void CallAnswerRequested(IPhoneCall sender, CallAnswerEventArgs args)
        {
            this.eventPublisher.Publish(new AnswerCallRequestedEvent
            {
                TransportId = this.CallId.TransportId.Value,
                CallId = this.CallId.CallId
            });
        }

        private void CallRejectRequested(IPhoneCall sender, CallRejectEventArgs args)
        {
            this.eventPublisher.Publish(new RejectCallRequestedEvent
            {
                TransportId = this.CallId.TransportId.Value,
                CallId = this.CallId.CallId
            });
        }

        private void StopListeningForHeadsetResponse()
        {
            call.AnswerRequested -= CallAnswerRequested;
            call.RejectRequested -= CallRejectRequested;
        }
    }
}
