namespace Fenlario.DeviceConnector.CallControl
{
    /// <summary>
    /// An action names a call the session doesn't hold; like any action in the wrong state it is logged and dropped.
    /// </summary>
    internal sealed class CallNotFoundException : InvalidCallStateException
    {
        public CallNotFoundException(string callId)
            : base($"Cannot find call {callId}")
        {
        }
    }
}
