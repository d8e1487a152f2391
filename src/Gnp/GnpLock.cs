/*
 * Wraps a machine-wide named mutex that serialises GNP traffic across processes and user sessions.
 * Create opens or creates the mutex with an access rule for everyone, Take blocks until the mutex
 * is owned, and Release or Dispose give it back. A mutex is owned by a thread, so Take and Release
 * must run on the same thread.
 */
using System;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;

namespace Fenlario.DeviceConnector.Gnp
{
    sealed class GnpLock : IGnpLock
    {
        /// <summary>
        /// The Global prefix places the mutex in the namespace shared by all sessions.
        /// </summary>
        private const string GN_PROTOCOL_SYNC_MUTEX_NAME = @"Global\Fenlario_GNProtocolSyncMutex";

        private readonly Mutex gnProtocolSyncMutex;

        private GnpLock(Mutex gnProtocolSyncMutex)
        {
            this.gnProtocolSyncMutex = gnProtocolSyncMutex;
        }

        public static GnpLock Create()
        {
            try
            {
                var security = CreateMutexSecuritySettings();
                var mutex = new Mutex(false, GN_PROTOCOL_SYNC_MUTEX_NAME, out _, security);
                return new GnpLock(mutex);
            }
            catch (UnauthorizedAccessException)
            {
                // Raised when an existing mutex's access rules exclude the current account.
                throw new GnpMutexUnavailableException("Access to the GNP mutex was denied. It may have been locked by another user on the system.");
            }
        }

        static MutexSecurity CreateMutexSecuritySettings()
        {
            // Granting the world SID full control lets processes under other accounts open the
            // same mutex.
            var rule = new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), MutexRights.FullControl, AccessControlType.Allow);
            var security = new MutexSecurity();
            security.AddAccessRule(rule);
            return security;
        }

        public void Dispose()
        {
            try
            {
                // Release fails if this thread does not hold the mutex. That failure is ignored so
                // disposal still closes the handle.
                gnProtocolSyncMutex.ReleaseMutex();
            }
            catch (Exception) { }

            gnProtocolSyncMutex.Dispose();
        }

        public void Take()
        {
            try
            {
                // If the previous owner exited without releasing, WaitOne throws
                // AbandonedMutexException, yet the caller now owns the mutex, so that exception is
                // ignored.
                gnProtocolSyncMutex.WaitOne();
            }
            catch (AbandonedMutexException) { }
        }

        public void Release()
        {
            gnProtocolSyncMutex.ReleaseMutex();
        }
    }
}
