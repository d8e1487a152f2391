/*
 * Wraps a single Windows VoipPhoneCall behind IPhoneCall. The constructor subscribes to the call's
 * answer, reject, hold, resume and end requests. Each handler logs the request with the call id
 * and raises it again with this adapter as sender, so listeners work only against the interface.
 * The Notify methods log and forward state changes from the app to the underlying call.
 * WaitForFirstEvent lets a caller observe the first firing of one of these events by name, bounded
 * by a short timeout.
 */
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;

using Windows.ApplicationModel.Calls;
using Windows.Foundation;

using Fenlario.DeviceConnector.Utilities;

namespace Fenlario.DeviceConnector.CallControl.ApiAdapter
{
    internal class VoipPhoneCallAdapter
        : IPhoneCall
    {
        /// <summary>
        /// This is the longest WaitForFirstEvent waits for the named event before its sequence
        /// times out.
        /// </summary>
        static readonly TimeSpan SystemAcceptTimeout = TimeSpan.FromSeconds(2);

        /// <summary>
        /// Holds the context string the call was requested with, which is used here only as a
        /// prefix in log lines.
        /// </summary>
        private readonly string callId;
        private readonly VoipPhoneCall phoneCall;

        public event TypedEventHandler<IPhoneCall, CallAnswerEventArgs> AnswerRequested;
        public event TypedEventHandler<IPhoneCall, CallRejectEventArgs> RejectRequested;
        public event TypedEventHandler<IPhoneCall, CallStateChangeEventArgs> EndRequested;
        public event TypedEventHandler<IPhoneCall, CallStateChangeEventArgs> ResumeRequested;
        public event TypedEventHandler<IPhoneCall, CallStateChangeEventArgs> HoldRequested;

        public VoipPhoneCallAdapter(string callId, VoipPhoneCall phoneCall)
        {
            phoneCall.AnswerRequested += OnAnswerRequested;
            phoneCall.RejectRequested += OnRejectRequested;
            phoneCall.HoldRequested += OnHoldRequested;
            phoneCall.ResumeRequested += OnResumeRequested;
            phoneCall.EndRequested += OnEndRequested;

            this.callId = callId;
            this.phoneCall = phoneCall;
        }

        private void OnAnswerRequested(VoipPhoneCall sender, CallAnswerEventArgs args)
        {
            Program.LogReporter?.Debug(callId + " AnswerRequested");
            // Subscribers receive this adapter, not the VoipPhoneCall, as sender.
            AnswerRequested?.Invoke(this, args);
        }

        private void OnRejectRequested(VoipPhoneCall sender, CallRejectEventArgs args)
        {
            Program.LogReporter?.Debug(callId + " RejectRequested: " + args.RejectReason.ToString());
            RejectRequested?.Invoke(this, args);
        }

        private void OnHoldRequested(VoipPhoneCall sender, CallStateChangeEventArgs args)
        {
            Program.LogReporter?.Debug(callId + " HoldRequested: " + args.State.ToString());
            HoldRequested?.Invoke(this, args);
        }

        private void OnResumeRequested(VoipPhoneCall sender, CallStateChangeEventArgs args)
        {
            Program.LogReporter?.Debug(callId + " ResumeRequested: " + args.State.ToString());
            ResumeRequested?.Invoke(this, args);
        }

        private void OnEndRequested(VoipPhoneCall sender, CallStateChangeEventArgs args)
        {
            Program.LogReporter?.Debug(callId + " EndRequested: " + args.State.ToString());
            EndRequested?.Invoke(this, args);
        }

        /// <summary>
        /// eventName must name one of this class's public events, because Rx looks the event up by
        /// name at runtime. The event args are discarded so that only the firing itself is
        /// signalled. If nothing fires within SystemAcceptTimeout, the sequence fails with a
        /// TimeoutException. ListenForFirst then wraps the result as a ScopedObservable.
        /// </summary>
        public ScopedObservable<Unit> WaitForFirstEvent(string eventName)
        {
            return 
                Observable.FromEventPattern(this, eventName).Select(_ => Unit.Default)
                    .Timeout(SystemAcceptTimeout)
                    .ListenForFirst();
        }

        public void NotifyCallAccepted(VoipPhoneCallMedia media)
        {
            Program.LogReporter?.Debug(callId + " NotifyCallAccepted");
            phoneCall.NotifyCallAccepted(media);
        }

        public void NotifyCallActive()
        {
            Program.LogReporter?.Debug(callId + " NotifyCallActive");
            phoneCall.NotifyCallActive();
        }

        public void NotifyCallEnded()
        {
            Program.LogReporter?.Debug(callId + " NotifyCallEnded");
            phoneCall.NotifyCallEnded();
        }

        public void NotifyCallHeld()
        {
            Program.LogReporter?.Debug(callId + " NotifyCallHeld");
            phoneCall.NotifyCallHeld();
        }
    }
}
