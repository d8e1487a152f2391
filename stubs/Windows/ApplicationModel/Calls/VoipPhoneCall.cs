// Stand-in for WinRT's Windows.ApplicationModel.Calls.VoipPhoneCall: notifications go to host.log as
// `call-notify <accepted|active|held|ended> <context>`; the coordinator raises the headset's requests.
using System;
using Stubs;
using Windows.Foundation;

namespace Windows.ApplicationModel.Calls
{
    public sealed class VoipPhoneCall
    {
        private readonly Action<VoipPhoneCall> ended;

        internal VoipPhoneCall(string context, Action<VoipPhoneCall> ended)
        {
            Context = context;
            this.ended = ended;
        }

        public event TypedEventHandler<VoipPhoneCall, CallAnswerEventArgs> AnswerRequested;
        public event TypedEventHandler<VoipPhoneCall, CallRejectEventArgs> RejectRequested;
        public event TypedEventHandler<VoipPhoneCall, CallStateChangeEventArgs> HoldRequested;
        public event TypedEventHandler<VoipPhoneCall, CallStateChangeEventArgs> ResumeRequested;
        public event TypedEventHandler<VoipPhoneCall, CallStateChangeEventArgs> EndRequested;

        internal string Context { get; }

        /// <summary>
        /// The media argument is ignored in this stub. WinRT takes it as the media the call was
        /// accepted with.
        /// </summary>
        public void NotifyCallAccepted(VoipPhoneCallMedia media) => SimulatedMachine.Log($"call-notify accepted {Context}");

        public void NotifyCallActive() => SimulatedMachine.Log($"call-notify active {Context}");

        public void NotifyCallHeld() => SimulatedMachine.Log($"call-notify held {Context}");

        public void NotifyCallEnded()
        {
            SimulatedMachine.Log($"call-notify ended {Context}");
            ended(this);
        }

        /// <summary>Raises what the headset asks: answer, reject, end, hold or resume.</summary>
        internal void Request(string request)
        {
            switch (request)
            {
                case "answer":
                    AnswerRequested?.Invoke(this, new CallAnswerEventArgs());
                    break;
                case "reject":
                    RejectRequested?.Invoke(this, new CallRejectEventArgs(VoipPhoneCallRejectReason.UserIgnored));
                    break;
                case "end":
                    EndRequested?.Invoke(this, new CallStateChangeEventArgs(VoipPhoneCallState.Ended));
                    break;
                case "hold":
                    HoldRequested?.Invoke(this, new CallStateChangeEventArgs(VoipPhoneCallState.Held));
                    break;
                case "resume":
                    ResumeRequested?.Invoke(this, new CallStateChangeEventArgs(VoipPhoneCallState.Active));
                    break;
                default:
                    throw new ArgumentException("unknown call request " + request);
            }
        }
    }
}
