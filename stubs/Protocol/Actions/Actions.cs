// Stand-in for the SDK protocol package's actions (SDK to program): ActionBase and the device, lock and softphone actions.
using Fenlario.NET.Sdk.DeviceConnector.Protocol.Port;

namespace Fenlario.NET.Sdk.DeviceConnector.Protocol.Actions
{
    /// <summary>An action read from the SDK. A plain ActionBase is one the port has no class for.</summary>
    public class ActionBase
    {
        public ActionBase()
        {
            Action = ProtocolJson.NameOf(GetType());
        }

        public string Action { get; set; }
    }

    public class ActionHidOutput : ActionBase
    {
        public string Id { get; set; }
        public int UsagePage { get; set; }
        public int Usage { get; set; }
        public byte[] Value { get; set; }
    }

    public class ActionSetHidFeature : ActionBase
    {
        public string Id { get; set; }
        public int UsagePage { get; set; }
        public int Usage { get; set; }
        public int Value { get; set; }
    }

    public class ActionRequestHidFeature : ActionBase
    {
        public string Id { get; set; }
        public int UsagePage { get; set; }
        public int Usage { get; set; }
        public string Token { get; set; }
    }

    public class ActionGnpOutput : ActionBase
    {
        public string TransportId { get; set; }
        public byte[] CommandData { get; set; }
    }

    public class ActionUseGnp : ActionBase
    {
    }

    public class ActionRequestGnpLock : ActionBase
    {
        public string Token { get; set; }
    }

    public class ActionReleaseGnpLock : ActionBase
    {
        public string Token { get; set; }
    }

    public class ActionRequestCallLock : ActionBase
    {
        public string TransportId { get; set; }
    }

    public class ActionReleaseCallLock : ActionBase
    {
        public string TransportId { get; set; }
    }

    public class ActionSetSoftphoneInfo : ActionBase
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }
}
