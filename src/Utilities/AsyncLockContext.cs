/*
 * Provides an awaitable mutual-exclusion lock: Lock waits on a one-slot SemaphoreSlim and returns
 * a token whose Dispose releases it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Fenlario.DeviceConnector.Utilities
{
    internal sealed class AsyncLockContext : IDisposable
    {
        readonly SemaphoreSlim semaphore = new SemaphoreSlim(1, 1);

        public void Dispose()
        {
            semaphore.Dispose();
        }

        public async Task<IDisposable> Lock()
        {
            await semaphore.WaitAsync();
            return new LockContext(semaphore);
        }

        private sealed class LockContext : IDisposable
        {
            private readonly SemaphoreSlim semaphore;

            public LockContext(SemaphoreSlim semaphore)
            {
                this.semaphore = semaphore;
            }

            /// <summary>
            /// Dispose only once, because a second release exceeds the maximum of one and throws
            /// SemaphoreFullException. The lock is not reentrant.
            /// </summary>
            public void Dispose()
            {
                semaphore.Release();
            }
        }
    }
}
