using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Fenlario.DeviceConnector.CallControl.ApiAdapter;
using Fenlario.DeviceConnector.CallControl.CallControlDevices;
using Fenlario.DeviceConnector.Logging;
using Fenlario.DeviceConnector.SoftphoneIntegration;
using Fenlario.NET.Sdk.DeviceConnector.Protocol.Events.CallControl;
using Windows.ApplicationModel.Calls;

namespace Fenlario.DeviceConnector.CallControl
{
    /// <summary>
    /// The calls of one headset: a CallContext per call, kept with the OS's call coordinator, and the headset's
    /// mute changes passed on to the SDK.
    /// </summary>
    internal sealed class CallControlSession : IDisposable
    {
        private readonly IEventPublisher eventPublisher;
        private readonly ILogReporter logger;
        private readonly ICallCoordinator callCoordinator;
        private readonly ISoftphoneRegistry softphoneRegistry;
        private readonly ICallControlDevice callControlDevice;
        private readonly Dictionary<string, CallContext> calls = new Dictionary<string, CallContext>();

        public CallControlSession(IEventPublisher eventPublisher, ILogReporter logger, ICallCoordinator callCoordinator,
            ISoftphoneRegistry softphoneRegistry, ICallControlDevice callControlDevice)
        {
            this.eventPublisher = eventPublisher;
            this.logger = logger;
            this.callCoordinator = callCoordinator;
            this.softphoneRegistry = softphoneRegistry;
            this.callControlDevice = callControlDevice;

            callCoordinator.MuteChanged += OnMuteChanged;
            callControlDevice.MuteChanged += OnMuteChanged;
        }

        public bool HasCalls => calls.Count > 0;

        public async Task StartCall(string callId)
        {
            var context = NewCall(callId);
            var call = callControlDevice.Id == null
                ? callCoordinator.RequestNewOutgoingCall(callId, string.Empty, softphoneRegistry.SoftphoneName, VoipPhoneCallMedia.Audio)
                : callCoordinator.RequestNewOutgoingCallWithOptions(new OutgoingVoipPhoneCallOptions
                {
                    Context = callId,
                    ServiceName = softphoneRegistry.SoftphoneName,
                    Media = VoipPhoneCallMedia.Audio,
                    AssociatedDeviceIds = { callControlDevice.Id }
                });
            call.NotifyCallActive();
            context.SetStateToActive(call);
            calls.Add(callId, context);
            await logger.Debug($"Call {callId} started on {callControlDevice.Name}");
        }

        public async Task SignalIncomingCall(string callId, TimeSpan ringTimeout)
        {
            var context = NewCall(callId);
            var call = callControlDevice.Id == null
                ? callCoordinator.RequestNewIncomingCall(callId, string.Empty, string.Empty, null, softphoneRegistry.SoftphoneName,
                    null, string.Empty, null, VoipPhoneCallMedia.Audio, ringTimeout)
                : callCoordinator.RequestNewIncomingCallWithOptions(new IncomingVoipPhoneCallOptions
                {
                    Context = callId,
                    ServiceName = softphoneRegistry.SoftphoneName,
                    Media = VoipPhoneCallMedia.Audio,
                    RingTimeout = ringTimeout,
                    AssociatedDeviceIds = { callControlDevice.Id }
                });
            context.SetStateToIncomingCall(call);
            calls.Add(callId, context);
            await logger.Debug($"Call {callId} incoming on {callControlDevice.Name}");
        }

        public void AcceptIncomingCall(string callId)
        {
            GetCall(callId).AcceptIncomingCall();
        }

        public void RejectIncomingCall(string callId)
        {
            GetCall(callId).RejectIncomingCall();
            calls.Remove(callId);
        }

        public void EndCall(string callId)
        {
            if (calls.TryGetValue(callId, out var call))
            {
                call.End();
                calls.Remove(callId);
            }
        }

        public void Hold(string callId)
        {
            GetCall(callId).Hold();
        }

        public void Resume(string callId)
        {
            GetCall(callId).Resume();
        }

        public void Mute()
        {
            callCoordinator.NotifyMuted();
        }

        public void Unmute()
        {
            callCoordinator.NotifyUnmuted();
        }

        public void Dispose()
        {
            callCoordinator.MuteChanged -= OnMuteChanged;
            callControlDevice.MuteChanged -= OnMuteChanged;
            callControlDevice.Dispose();
        }

        private CallContext NewCall(string callId)
        {
            if (calls.ContainsKey(callId))
            {
                throw CallStateError.CannotStartExisting();
            }

            return new CallContext(new DeviceCallId(callControlDevice.TransportId, callId), eventPublisher);
        }

        private CallContext GetCall(string callId)
        {
            return calls.TryGetValue(callId, out var call) ? call : throw new CallNotFoundException(callId);
        }

        private void OnMuteChanged(object sender, MuteStateChangedEventArgs args)
        {
            eventPublisher.Publish(new MuteChangedEvent
            {
                TransportId = callControlDevice.TransportId.Value,
                Muted = args.IsMuted
            });
        }
    }
}
