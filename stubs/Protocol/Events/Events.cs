// Stand-in for the SDK protocol package's events (program to SDK): EventBase, the events and the types they carry.
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Fenlario.NET.Sdk.DeviceConnector.Protocol.Events.CallControl;
using Fenlario.NET.Sdk.DeviceConnector.Protocol.Port;

namespace Fenlario.NET.Sdk.DeviceConnector.Protocol.Events
{
    /// <summary>An event for the SDK; its name comes from its class.</summary>
    public abstract class EventBase
    {
        [JsonPropertyOrder(-1)]
        public string Event => ProtocolJson.NameOf(GetType());
    }

    public class EventAttach : EventBase
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string SerialNumber { get; set; }
        public int VendorId { get; set; }
        public int ProductId { get; set; }
        public Connection Connection { get; set; }
        public DeviceFeatureRegistry Features { get; set; }
        public IList<HidUsage> Descriptor { get; set; }
    }

    public class EventDetach : EventBase
    {
        public string Id { get; set; }
        public string SerialNumber { get; set; }
    }

    public class EventDeviceScanComplete : EventBase
    {
    }

    public class EventReady : EventBase
    {
        public string Version { get; set; }
        public bool FenlarioDirectInstalled { get; set; }
        public ProtocolFeatureRegistry Features { get; set; }
    }

    public class EventHidInput : EventBase
    {
        public string Id { get; set; }
        public int UsagePage { get; set; }
        public int Usage { get; set; }
        public byte[] Value { get; set; }
    }

    public class EventGnpInput : EventBase
    {
        public string TransportId { get; set; }
        public byte[] CommandData { get; set; }
    }

    public class EventResponseHidFeature : EventBase
    {
        public string Token { get; set; }
        public int Value { get; set; }
    }

    public class EventResponseGnpLock : EventBase
    {
        public string Token { get; set; }
    }

    public class EventResponseCallLock : EventBase
    {
        public string TransportId { get; set; }
        public bool Acquired { get; set; }
    }

    public class EventCallLockReleased : EventBase
    {
        public string TransportId { get; set; }
    }

    public class EventSoftphoneInFocus : EventBase
    {
        public bool InFocus { get; set; }
    }

    public class EventPowerModeChange : EventBase
    {
        public PowerMode PowerMode { get; set; }
    }

    public class EventLog : EventBase
    {
        public string Message { get; set; }
        public string Level { get; set; }
    }

    public enum PowerMode
    {
        Suspend,
        Resume
    }

    public class Connection
    {
        public ConnectionType Type { get; set; }
    }

    public enum ConnectionType
    {
        Usb,
        Bluetooth,
        BT
    }

    public class HidUsage
    {
        public ReportType ReportType { get; set; }
        public int UsagePage { get; set; }
        public int Usage { get; set; }
        public HidValueType HidValueType { get; set; }
        public int ReportSize { get; set; }
    }

    public enum ReportType
    {
        Input,
        Output,
        Feature
    }

    public enum HidValueType
    {
        Absolute,
        Relative
    }

    public class DeviceFeatureRegistry
    {
        public GnpFeatureConfiguration Gnp { get; set; }
        public CallControlFeatureConfiguration CallControl { get; set; }
    }

    public class ProtocolFeatureRegistry
    {
        public GnpFeatureConfiguration Gnp { get; set; }
    }

    public class GnpFeatureConfiguration
    {
    }
}
