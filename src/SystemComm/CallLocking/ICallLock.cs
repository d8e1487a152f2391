/*
 * Disposable call lock; Take returns whether the lock was taken.
 */
using System;

namespace Fenlario.DeviceConnector.SystemComm.CallLocking
{
    internal interface ICallLock : IDisposable
    {
        bool Take();
        void Release();
    }
}
