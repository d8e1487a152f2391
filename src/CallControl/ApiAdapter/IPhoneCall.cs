/*
 * Wraps one VoIP call. Its events report answer, reject, end, resume and hold requests, and its
 * Notify methods report the call's accepted, active, ended or held state back. WaitForFirstEvent
 * returns a ScopedObservable for the named event.
 */
using System.Reactive;
using Fenlario.DeviceConnector.Utilities;
using Windows.ApplicationModel.Calls;
using Windows.Foundation;

namespace Fenlario.DeviceConnector.CallControl.ApiAdapter
{
    internal interface IPhoneCall
    {
        event TypedEventHandler<IPhoneCall, CallAnswerEventArgs> AnswerRequested;
        event TypedEventHandler<IPhoneCall, CallRejectEventArgs> RejectRequested;
        event TypedEventHandler<IPhoneCall, CallStateChangeEventArgs> EndRequested;
        event TypedEventHandler<IPhoneCall, CallStateChangeEventArgs> ResumeRequested;
        event TypedEventHandler<IPhoneCall, CallStateChangeEventArgs> HoldRequested;

        ScopedObservable<Unit> WaitForFirstEvent(string eventName);
        void NotifyCallAccepted(VoipPhoneCallMedia media);
        void NotifyCallActive();
        void NotifyCallEnded();
        void NotifyCallHeld();
    }
}
