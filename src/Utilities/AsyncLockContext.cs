using System;
using System.Threading;
using System.Threading.Tasks;

namespace Fenlario.DeviceConnector.Utilities
{
    internal sealed class AsyncLockContext : IDisposable
    {
        readonly SemaphoreSlim callContextLock = new SemaphoreSlim(1, 1);

        public void Dispose()
        {
            callContextLock.Dispose();
        }

        public async Task<IDisposable> Lock()
        {
            await callContextLock.WaitAsync();
            return new LockContext(callContextLock);
        }

        private sealed class LockContext : IDisposable
        {
            private readonly SemaphoreSlim semaphore;

            public LockContext(SemaphoreSlim callContextLock)
            {
                semaphore = callContextLock;
            }

            public void Dispose()
            {
                semaphore.Release();
            }
        }
    }
}
