/*
 * Wraps a Semaphore as a call lock. Take waits at most 10 ms and reports success. Dispose disposes
 * the wrapped semaphore, so this object owns it.
 */
using System;
using System.Threading;

namespace Fenlario.DeviceConnector.SystemComm.CallLocking
{
    internal sealed class CallLock : ICallLock, IDisposable
    {
        private readonly Semaphore semaphore;

        public CallLock(Semaphore semaphore)
        {
            this.semaphore = semaphore;
        }

        public void Release()
        {
            semaphore.Release();
        }

        public bool Take()
        {
            return semaphore.WaitOne(10);
        }

        public void Dispose()
        {
            semaphore.Dispose();
        }
    }
}
