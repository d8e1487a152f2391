namespace Fenlario.DeviceConnector.Domain
{
    internal interface ISystemEventHandler
    {
        /// <summary>
        /// Starts the system event monitors and announces that the Device Connector is ready.
        /// </summary>
        void Start();
    }
}
