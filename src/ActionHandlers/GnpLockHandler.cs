/*
 * Passes the token from a GNP lock request or release to the shared lock queue, so acquire and
 * release are matched by the token. Returns true for those two action types and false for any
 * other.
 */
using System.Threading.Tasks;
using Fenlario.DeviceConnector.Gnp;
using Fenlario.NET.Sdk.DeviceConnector.Protocol.Actions;

namespace Fenlario.DeviceConnector.ActionHandlers
{
    internal class GnpLockHandler : IActionHandler
    {
        private readonly IGnpLockQueue gnpLockQueue;

        public GnpLockHandler(IGnpLockQueue gnpLockQueue)
        {
            this.gnpLockQueue = gnpLockQueue;
        }

        public Task<bool> HandleAsync(ActionBase action)
        {
            switch (action)
            {
                case ActionRequestGnpLock gnpLockRequest:
                    gnpLockQueue.AcquireGnpLock(gnpLockRequest.Token);
                    break;

                case ActionReleaseGnpLock gnpLockRelease:
                    gnpLockQueue.ReleaseGnpLock(gnpLockRelease.Token);
                    break;

                default:
                    return Task.FromResult(false);
            }

            return Task.FromResult(true);
        }
    }
}
