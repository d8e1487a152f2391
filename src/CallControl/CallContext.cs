/*
 * Holds the current call state and hands every call operation to it, starting from Idle for the
 * given call id. The states receive this context and switch it through the SetStateTo methods.
 * Each of those wraps the phone call in a new state object and carries the current call id
 * forward. Callers see one stable object whose behaviour changes with the state, so Hold on an
 * active call moves that call on hold.
 */
using Fenlario.DeviceConnector.CallControl.ApiAdapter;
using System.Threading.Tasks;

namespace Fenlario.DeviceConnector.CallControl
{
    internal class CallContext : ICall, ICallContext
    {
        private ICall currentState;
        private readonly IEventPublisher eventPublisher;

        public CallContext(DeviceCallId callId, IEventPublisher eventPublisher)
            : this(new Idle(callId), eventPublisher)
        {
        }

        private CallContext(ICall currentState, IEventPublisher eventPublisher)
        {
            this.currentState = currentState;
            this.eventPublisher = eventPublisher;
        }

        public void SetState(ICall newState)
        {
            currentState = newState;
        }

        public void SetStateToActive(IPhoneCall uwpCall)
        {
            // Passing this lets the new state trigger the next transition itself.
            SetState(new ActiveCall(currentState.CallId, uwpCall, this, eventPublisher));
        }

        public void SetStateToOnHold(IPhoneCall uwpCall)
        {
            SetState(new CallOnHold(currentState.CallId, uwpCall, this, eventPublisher));
        }

        public void SetStateToIncomingCall(IPhoneCall uwpCall)
        {
            SetState(new IncomingCall(currentState.CallId, uwpCall, this, eventPublisher));
        }

        public DeviceCallId CallId => currentState.CallId;

        public Task AcceptIncomingCall()
        {
            return currentState.AcceptIncomingCall();
        }

        public void RejectIncomingCall()
        {
            currentState.RejectIncomingCall();
        }

        public void End()
        {
            currentState.End();
        }

        public void Hold()
        {
            currentState.Hold();
        }

        public void Resume()
        {
            currentState.Resume();
        }
    }
}
