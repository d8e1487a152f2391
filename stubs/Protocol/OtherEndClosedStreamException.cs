// Stand-in for the SDK protocol package's OtherEndClosedStreamException: the SDK closed its end of the channel.
using System;

namespace Fenlario.NET.Sdk.DeviceConnector.Protocol
{
    public class OtherEndClosedStreamException : Exception
    {
        public OtherEndClosedStreamException() : base("The other end closed the stream.")
        {
        }
    }
}
