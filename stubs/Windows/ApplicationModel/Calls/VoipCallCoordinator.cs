// Stand-in for WinRT's Windows.ApplicationModel.Calls.VoipCallCoordinator: call requests and mute notifications
// go to host.log (`call-request incoming|outgoing ...`, `mute-notify on|off`); the machine's input lines
// `call <answer|reject|end|hold|resume> [context]` and `mute <on|off>` come back as the headset's requests.
using System;
using System.Collections.Generic;
using System.Linq;
using Stubs;
using Windows.Devices.Enumeration;
using Windows.Foundation;

namespace Windows.ApplicationModel.Calls
{
    public sealed class VoipCallCoordinator
    {
        private static readonly VoipCallCoordinator Default = new VoipCallCoordinator();

        private readonly List<VoipPhoneCall> liveCalls = new List<VoipPhoneCall>();

        private VoipCallCoordinator()
        {
            SimulatedMachine.OnInput("call", OnCallInput);
            SimulatedMachine.OnInput("mute", words => MuteStateChanged?.Invoke(this, new MuteChangeEventArgs(words[1] == "on")));
        }

        public event TypedEventHandler<VoipCallCoordinator, MuteChangeEventArgs> MuteStateChanged;

        public static VoipCallCoordinator GetDefault() => Default;

        public static string GetDeviceSelectorForCallControl()
        {
            return $"System.Devices.InterfaceClassGuid:=\"{DeviceInformation.CallControlInterfaceClass:B}\" AND System.Devices.InterfaceEnabled:=System.StructuredQueryType.Boolean#True";
        }

        public void NotifyMuted() => SimulatedMachine.Log("mute-notify on");

        public void NotifyUnmuted() => SimulatedMachine.Log("mute-notify off");

        public VoipPhoneCall RequestNewIncomingCall(string context, string contactName, string contactNumber, Uri contactImage,
            string serviceName, Uri brandingImage, string callDetails, Uri ringtone, VoipPhoneCallMedia media, TimeSpan ringTimeout)
        {
            // Only context, ring timeout and service name reach host.log. The contact, images,
            // details, ringtone and media arguments are ignored in this stub, unlike WinRT, which
            // takes them to describe the call.
            return Request($"incoming {context} - {ringTimeout.TotalSeconds}s {serviceName}", context);
        }

        public VoipPhoneCall RequestNewOutgoingCall(string context, string contactName, string serviceName, VoipPhoneCallMedia media)
        {
            return Request($"outgoing {context} - {serviceName}", context);
        }

        public VoipPhoneCall RequestNewIncomingCallWithOptions(IncomingVoipPhoneCallOptions options)
        {
            return Request($"incoming {options.Context} {DeviceIds(options.AssociatedDeviceIds)} {options.RingTimeout.TotalSeconds}s {options.ServiceName}", options.Context);
        }

        public VoipPhoneCall RequestNewOutgoingCallWithOptions(OutgoingVoipPhoneCallOptions options)
        {
            return Request($"outgoing {options.Context} {DeviceIds(options.AssociatedDeviceIds)} {options.ServiceName}", options.Context);
        }

        private static string DeviceIds(IList<string> ids) => ids.Count == 0 ? "-" : string.Join(",", ids);

        private VoipPhoneCall Request(string request, string context)
        {
            SimulatedMachine.Log("call-request " + request);
            var call = new VoipPhoneCall(context, ended =>
            {
                lock (liveCalls)
                {
                    liveCalls.Remove(ended);
                }
            });
            lock (liveCalls)
            {
                liveCalls.Add(call);
            }
            return call;
        }

        private void OnCallInput(string[] words)
        {
            VoipPhoneCall call;
            lock (liveCalls)
            {
                call = liveCalls.LastOrDefault(c => words.Length < 3 || c.Context == words[2]);
            }
            call?.Request(words[1]);
        }
    }
}
