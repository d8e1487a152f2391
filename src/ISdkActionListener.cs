/*
 * Listens for actions from the SDK; the CancellationToken is passed in to stop listening.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Fenlario.DeviceConnector
{
    public interface ISdkActionListener
    {
        Task ListenForActions(CancellationToken token);
    }
}
