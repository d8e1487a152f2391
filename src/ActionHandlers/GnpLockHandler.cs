using System.Threading.Tasks;
using Fenlario.DeviceConnector.Gnp;
using Fenlario.NET.Sdk.DeviceConnector.Protocol.Actions;

namespace Fenlario.DeviceConnector.ActionHandlers
{
    internal class GnpLockHandler : IActionHandler
    {
        private readonly IGnpLockQueue gnpLockManagement;

        public GnpLockHandler(IGnpLockQueue gnpLockManagement)
        {
            this.gnpLockManagement = gnpLockManagement;
        }

        public Task<bool> HandleAsync(ActionBase action)
        {
            switch (action)
            {
                case ActionRequestGnpLock gnpLockRequest:
                    gnpLockManagement.AcquireGnpLock(gnpLockRequest.Token);
                    break;

                case ActionReleaseGnpLock gnpLockRelease:
                    gnpLockManagement.ReleaseGnpLock(gnpLockRelease.Token);
                    break;

                default:
                    return Task.FromResult(false);
            }

            return Task.FromResult(true);
        }
    }
}
