/*
 * Disposable GNP lock that callers take and release by explicit calls.
 */
using System;

namespace Fenlario.DeviceConnector.Gnp
{
    interface IGnpLock : IDisposable
    {
        void Take();
        void Release();
    }
}
