using System;

namespace Fenlario.DeviceConnector.CallControl
{
    internal sealed class NoCallControlSessionException : Exception
    {
    }
}
