namespace Fenlario.DeviceConnector.CallControl.Native
{
    internal enum ERole
    {
        eConsole,
        eMultimedia,
        eCommunications
    }
}
