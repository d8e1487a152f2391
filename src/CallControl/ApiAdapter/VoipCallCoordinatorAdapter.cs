/*
 * Wraps the Windows VoIP call coordinator behind ICallCoordinator. Each incoming or outgoing call
 * request is forwarded to the coordinator, and the returned VoipPhoneCall is wrapped in a
 * VoipPhoneCallAdapter keyed by the request's context string. Ring timeouts on incoming calls are
 * clamped before they are forwarded. Mute state flows both ways: NotifyMuted and NotifyUnmuted go
 * to the coordinator, and the coordinator's MuteStateChanged is raised again here as MuteChanged.
 */
using System;

using Windows.ApplicationModel.Calls;
using Windows.Foundation;

namespace Fenlario.DeviceConnector.CallControl.ApiAdapter
{
    internal class VoipCallCoordinatorAdapter
        : ICallCoordinator
    {
        /// <summary>
        /// Ring timeouts handed to the coordinator are kept between these two bounds by
        /// GetAdjustedRingTimeout.
        /// </summary>
        static readonly TimeSpan MinRingTimeout = TimeSpan.FromSeconds(5);
        static readonly TimeSpan MaxRingTimeout = TimeSpan.FromSeconds(120);

        private readonly VoipCallCoordinator voipCallCoordinator;

        public VoipCallCoordinatorAdapter(VoipCallCoordinator voipCallCoordinator)
        {
            this.voipCallCoordinator = voipCallCoordinator;
            // Subscribed once at construction, so every coordinator mute change is relayed through
            // OnMuteChanged.
            voipCallCoordinator.MuteStateChanged += OnMuteChanged;
        }

        public event EventHandler<MuteStateChangedEventArgs> MuteChanged;

        public void NotifyMuted()
        {
            voipCallCoordinator.NotifyMuted();
        }

        public void NotifyUnmuted()
        {
            voipCallCoordinator.NotifyUnmuted();
        }

        public IPhoneCall RequestNewIncomingCall(string context, string contact, string contactNumber,
            Uri contactImage, string serviceName, Uri brandingImage, string callDetails, Uri ringTone,
            VoipPhoneCallMedia media, TimeSpan ringTimeout)
        {
            ringTimeout = GetAdjustedRingTimeout(ringTimeout);

            var voipPhoneCall = voipCallCoordinator.RequestNewIncomingCall(context, contact, contactNumber,
                contactImage, serviceName, brandingImage, callDetails, ringTone, media, ringTimeout);

            return new VoipPhoneCallAdapter(context, voipPhoneCall);
        }

        public IPhoneCall RequestNewIncomingCallWithOptions(IncomingVoipPhoneCallOptions options)
        {
            // The clamped value is written back into the caller's options object before
            // forwarding, so the caller's instance carries the adjusted timeout too.
            options.RingTimeout = GetAdjustedRingTimeout(options.RingTimeout);

            return new VoipPhoneCallAdapter(options.Context, voipCallCoordinator.RequestNewIncomingCallWithOptions(options));
        }

        /// <summary>
        /// Zero is mapped to the maximum rather than raised to the minimum. For example, 0 s or 300
        /// s gives 120 s, 2 s or a negative span gives 5 s, and 30 s is returned unchanged.
        /// </summary>
        private static TimeSpan GetAdjustedRingTimeout(TimeSpan ringTimeout)
        {
            if (ringTimeout == TimeSpan.Zero || ringTimeout > MaxRingTimeout)
            {
                ringTimeout = MaxRingTimeout;
            }
            else if (ringTimeout < MinRingTimeout)
            {
                ringTimeout = MinRingTimeout;
            }

            return ringTimeout;
        }

        public IPhoneCall RequestNewOutgoingCall(string context, string contact, string serviceName, VoipPhoneCallMedia media)
        {
            var voipPhoneCall = voipCallCoordinator.RequestNewOutgoingCall(context, contact, serviceName, media);

            return new VoipPhoneCallAdapter(context, voipPhoneCall);
        }

        public IPhoneCall RequestNewOutgoingCallWithOptions(OutgoingVoipPhoneCallOptions options)
        {
            return new VoipPhoneCallAdapter(options.Context, voipCallCoordinator.RequestNewOutgoingCallWithOptions(options));
        }

        private void OnMuteChanged(VoipCallCoordinator sender, MuteChangeEventArgs args)
        {
            // Only the Muted flag is copied into this adapter's own event args, and subscribers
            // get the adapter as sender.
            MuteChanged?.Invoke(this, new MuteStateChangedEventArgs(args.Muted));
        }
    }
}
