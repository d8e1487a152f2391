namespace Fenlario.DeviceConnector.Devices
{
    public enum ValueType
    {
        Absolute,
        Relative
    }
}
