// Stand-in for WinRT's Windows.ApplicationModel.Calls.IncomingVoipPhoneCallOptions and OutgoingVoipPhoneCallOptions.
using System;
using System.Collections.Generic;

namespace Windows.ApplicationModel.Calls
{
    /// <summary>
    /// Fewer members than WinRT's class, which also has contact name, number and images.
    /// </summary>
    public sealed class IncomingVoipPhoneCallOptions
    {
        public string Context { get; set; }
        public string ServiceName { get; set; }
        public VoipPhoneCallMedia Media { get; set; }
        public TimeSpan RingTimeout { get; set; }
        public IList<string> AssociatedDeviceIds { get; } = new List<string>();
    }

    public sealed class OutgoingVoipPhoneCallOptions
    {
        public string Context { get; set; }
        public string ServiceName { get; set; }
        public VoipPhoneCallMedia Media { get; set; }
        public IList<string> AssociatedDeviceIds { get; } = new List<string>();
    }
}
