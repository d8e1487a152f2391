using System;

namespace Fenlario.DeviceConnector
{
    /// <summary>
    /// An error the Device Connector cannot run on with; Program logs its message and exits.
    /// </summary>
    public class FatalException : Exception
    {
        public FatalException(string message)
            : base(message)
        {
        }
    }
}
