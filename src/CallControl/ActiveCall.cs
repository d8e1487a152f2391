/*
 * Models a call while it is active: end and hold requests raised on the phone call are published
 * as events carrying the transport and call ids, not acted on here. Only End and Hold are valid,
 * and the other operations throw a call-state error. Both detach the handlers before they notify
 * the phone call.
 */
using System.Threading.Tasks;
using Fenlario.DeviceConnector.CallControl.ApiAdapter;
using Fenlario.NET.Sdk.DeviceConnector.Protocol;
using Fenlario.NET.Sdk.DeviceConnector.Protocol.Events.CallControl;
using Windows.ApplicationModel.Calls;


namespace Fenlario.DeviceConnector.CallControl
{
    internal class ActiveCall : ICall
    {
        private readonly IPhoneCall call;
        private readonly ICallContext context;
        private readonly IEventPublisher eventPublisher;

        public ActiveCall(DeviceCallId callId, IPhoneCall call, ICallContext context, IEventPublisher eventPublisher)
        {
            this.call = call;
            this.context = context;
            this.eventPublisher = eventPublisher;

            CallId = callId;
            // The handlers stay attached until End or Hold detaches them, so each request raised
            // while the call is active becomes one published event.
            call.EndRequested += CallEndRequested;
            call.HoldRequested += CallHoldRequested;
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
            // Detaching before notifying means this state publishes no further requests once the
            // call has ended. The context's state is not changed here.
            StopListeningForHeadsetResponse();
            call.NotifyCallEnded();
        }

        public void Hold()
        {
            StopListeningForHeadsetResponse();
            call.NotifyCallHeld();
            // The new on-hold state takes over the same phone call and the call id that this state
            // holds.
            context.SetStateToOnHold(call);
        }

        public void Resume()
        {
            throw CallStateError.CannotResumeNotOnHold();
        }

        private void CallEndRequested(IPhoneCall sender, CallStateChangeEventArgs args)
        {
            this.eventPublisher.Publish(new EndCallRequestedEvent
            {
                TransportId = this.CallId.TransportId.Value,
                CallId = this.CallId.CallId
            });
        }

        private void CallHoldRequested(IPhoneCall sender, CallStateChangeEventArgs args)
        {
            this.eventPublisher.Publish(new HoldRequestedEvent
            {
                TransportId = this.CallId.TransportId.Value,
                CallId = this.CallId.CallId
            });
        }

        private void StopListeningForHeadsetResponse()
        {
            call.EndRequested -= CallEndRequested;
            call.HoldRequested -= CallHoldRequested;
        }
    }
}
