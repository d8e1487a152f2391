using System;
using System.Linq;

namespace Fenlario.DeviceConnector
{
    /// <summary>
    /// Exception used to terminate the guarded action queue, within the Device Connector.
    /// 
    /// Use this in cases where the error is recoverable, but you don't want to continue
    /// the current command queue.
    /// 
    /// The device connector will continue to read the stream from the SDK
    /// </summary>
    public class RecoverableFlowErrorException : Exception
    {
        public RecoverableFlowErrorException(string message)
            : base(message)
        {
        }
    }
}
