/*
 * Hands out the GNP lock by caller id: acquiring is awaited, releasing is not, and Start takes a
 * cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Fenlario.DeviceConnector.Gnp
{
    interface IGnpLockQueue
    {
        Task Start(CancellationToken token);
        Task AcquireGnpLock(string id);
        void ReleaseGnpLock(string id);
    }
}
