using System;

namespace Fenlario.DeviceConnector.CallControl
{
    internal class InvalidCallStateException : Exception
    {
        public InvalidCallStateException(string message)
            : base(message)
        {
        }
    }
}
