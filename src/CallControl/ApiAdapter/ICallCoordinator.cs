/*
 * Abstracts the Windows VoIP call API (Windows.ApplicationModel.Calls) for call control. It raises
 * MuteChanged, takes mute and unmute notifications, and creates incoming or outgoing calls either
 * from individual arguments or from option objects. Each call is returned as an IPhoneCall;
 * incoming calls also take a ring timeout.
 */
using System;
using Windows.ApplicationModel.Calls;

namespace Fenlario.DeviceConnector.CallControl.ApiAdapter
{
    internal interface ICallCoordinator
    {
        event EventHandler<MuteStateChangedEventArgs> MuteChanged;

        void NotifyMuted();
        void NotifyUnmuted();
        IPhoneCall RequestNewIncomingCall(string context, string contact, string contactNumber, Uri contactImage, string serviceName, Uri brandingImage, string callDetails, Uri ringTone, VoipPhoneCallMedia media, TimeSpan ringTimeout);
        IPhoneCall RequestNewOutgoingCall(string context, string contact, string serviceName, VoipPhoneCallMedia media);
        IPhoneCall RequestNewOutgoingCallWithOptions(OutgoingVoipPhoneCallOptions options);
        IPhoneCall RequestNewIncomingCallWithOptions(IncomingVoipPhoneCallOptions options);
    }
}
