namespace Fenlario.DeviceConnector.CallControl
{
    internal static class CallStateError
    {
        public static InvalidCallStateException CannotAcceptNotIncoming() => new InvalidCallStateException("Cannot accept a call that is not incoming");

        public static InvalidCallStateException CannotRejectNotIncoming() => new InvalidCallStateException("Cannot reject a call that is not incoming");

        public static InvalidCallStateException CannotHoldNotActive() => new InvalidCallStateException("Cannot hold a call that is not active");

        public static InvalidCallStateException CannotResumeNotOnHold() => new InvalidCallStateException("Cannot resume a call that is not on hold");

        public static InvalidCallStateException CannotEndNotStarted() => new InvalidCallStateException("Cannot end a call that has not started");

        public static InvalidCallStateException CannotStartExisting() => new InvalidCallStateException("Cannot start a call that already exists");
    }
}
