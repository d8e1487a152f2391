// Stand-in for the SDK protocol package's port: one end of the SDK channel, read in and written out.
using System.Threading;
using System.Threading.Tasks;

namespace Fenlario.NET.Sdk.DeviceConnector.Protocol.Port
{
    public interface IStreamProtocolPort<TIn, TOut>
    {
        /// <summary>The next message; throws OtherEndClosedStreamException when the other end has closed.</summary>
        Task<TIn> Read(CancellationToken token);

        Task Write(TOut message);
    }
}
