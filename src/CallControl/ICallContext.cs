/*
 * Lets call states change the current state, either to a given ICall or to active, on-hold or
 * incoming for an IPhoneCall.
 */
using Fenlario.DeviceConnector.CallControl.ApiAdapter;

namespace Fenlario.DeviceConnector.CallControl
{
    internal interface ICallContext
    {
        void SetState(ICall newState);
        void SetStateToActive(IPhoneCall uwpCall);
        void SetStateToOnHold(IPhoneCall uwpCall);
        void SetStateToIncomingCall(IPhoneCall uwpCall);
    }
}
