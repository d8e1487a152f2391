/*
 * Tracks the call locks this process currently holds, one per USB transport, and publishes an
 * event when one is released. TryAcquireCallLock reuses a stored lock or creates one for the
 * device path, and keeps it only if Take succeeds. ReleaseCallLock releases, disposes and forgets
 * the lock. Both take callLockStoreLock around the dictionary, and Dispose releases every held
 * lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Fenlario.DeviceConnector.Devices;
using Fenlario.NET.Sdk.DeviceConnector.Protocol.Events;
using GNAudio.DeviceApis.UsbDeviceInformation;

namespace Fenlario.DeviceConnector.SystemComm.CallLocking
{
    sealed class CallLockManagement : ICallLockManagement, IDisposable
    {
        readonly ICallLockFactory callLockFactory;
        readonly IEventPublisher eventPublisher;
        /// <summary>
        /// Holds only locks that were successfully taken, keyed by transport id.
        /// </summary>
        readonly Dictionary<UsbTransportId, ICallLock> callLocks = new Dictionary<UsbTransportId, ICallLock>();
        readonly object callLockStoreLock = new object();

        public CallLockManagement(ICallLockFactory callLockFactory, IEventPublisher eventPublisher)
        {
            this.callLockFactory = callLockFactory;
            this.eventPublisher = eventPublisher;
        }

        public void Dispose()
        {
            ReleaseAllCallLocks();
        }

        void ReleaseAllCallLocks()
        {
            // Keys are copied first because ReleaseCallLock removes entries during the loop.
            callLocks.Keys.ToList().ForEach(deviceId =>
            {
                ReleaseCallLock(deviceId);
            });
        }

        public bool TryAcquireCallLock(UsbTransportId deviceId, DevicePath devicePath)
        {
            lock (callLockStoreLock)
            {
                if (!callLocks.TryGetValue(deviceId, out var callLock))
                {
                    callLock = callLockFactory.CreateCallLock(devicePath);
                }

                bool acquired;
                try
                {
                    // A Take that throws counts as not acquired.
                    acquired = callLock.Take();
                }
                catch (Exception)
                {
                    acquired = false;
                }

                if (acquired)
                {
                    callLocks.Add(deviceId, callLock);
                }
                else if (!callLocks.ContainsKey(deviceId))
                {
                    // Only a lock created in this call is disposed; a stored lock is still held
                    // and stays.
                    callLock.Dispose();
                }

                return acquired;
            }
        }

        public void ReleaseCallLock(UsbTransportId deviceId)
        {
            lock (callLockStoreLock)
            {
                if (!callLocks.TryGetValue(deviceId, out var callLock))
                {
                    // No issue, the semaphore may have
                    // been created, but we were not called to 'TryTake' yet
                    return;
                }

                try
                {
                    // Failures to release or dispose are ignored, so the entry is still removed
                    // and the release event is still published.
                    callLock.Release();
                    callLock.Dispose();
                }
                catch (Exception) { }

                callLocks.Remove(deviceId);

                eventPublisher.Publish(new EventCallLockReleased
                {
                    TransportId = deviceId.Value
                });
            }

        }
    }
}
