namespace Fenlario.DeviceConnector.CallControl.Native
{
    internal enum EDataFlow
    {
        eRender,
        eCapture,
        eAll
    }
}
