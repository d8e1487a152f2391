// Stand-in for WinRT's Windows.ApplicationModel.Calls event arguments and enums used with VoipPhoneCall.
using System;

namespace Windows.ApplicationModel.Calls
{
    [Flags]
    public enum VoipPhoneCallMedia
    {
        None = 0,
        Audio = 1,
        Video = 2
    }

    public enum VoipPhoneCallState
    {
        Ended = 0,
        Held = 1,
        Active = 2
    }

    /// <summary>
    /// Only UserIgnored here; WinRT also defines TimedOut and other reasons.
    /// </summary>
    public enum VoipPhoneCallRejectReason
    {
        UserIgnored = 0
    }

    /// <summary>
    /// Carries no AcceptedMedia, unlike WinRT's class.
    /// </summary>
    public sealed class CallAnswerEventArgs
    {
        internal CallAnswerEventArgs()
        {
        }
    }

    public sealed class CallRejectEventArgs
    {
        internal CallRejectEventArgs(VoipPhoneCallRejectReason rejectReason) => RejectReason = rejectReason;

        public VoipPhoneCallRejectReason RejectReason { get; }
    }

    public sealed class CallStateChangeEventArgs
    {
        internal CallStateChangeEventArgs(VoipPhoneCallState state) => State = state;

        public VoipPhoneCallState State { get; }
    }

    public sealed class MuteChangeEventArgs
    {
        internal MuteChangeEventArgs(bool muted) => Muted = muted;

        public bool Muted { get; }
    }
}
