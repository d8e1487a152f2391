/*
 * Builds a cross-process call lock for a device as a machine-wide named semaphore with a count of
 * one, so each device path has a single holder at a time. The name comes from the device path with
 * characters unusable in file names replaced. The semaphore's access rule lets every account open
 * it.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using Fenlario.DeviceConnector.SystemComm.CallLocking;
using GNAudio.DeviceApis.UsbDeviceInformation;

namespace Fenlario.DeviceConnector.SystemComm.CallLocking
{

    class CallLockFactory : ICallLockFactory
    {
        public ICallLock CreateCallLock(DevicePath devicePath)
        {
            string name = GenerateDeviceSemaphoreName(devicePath);

            SemaphoreSecurity security = CreateLockSecuritySettings();
            // An initial and maximum count of 1 make the semaphore behave as a binary lock.
            Semaphore semaphore = new Semaphore(1, 1, name, out bool createdNew, security);
            if (!createdNew)
            {
                try
                {
                    // When the name already exists, the new handle is swapped for one opened by
                    // name. If that open fails, creation is reported as an
                    // InvalidOperationException.
                    Semaphore existing = Semaphore.OpenExisting(name);
                    semaphore.Dispose();
                    semaphore = existing;
                }
                catch (WaitHandleCannotBeOpenedException)
                {
                    throw new InvalidOperationException($"Semaphore {name} couldn't be created, and an existing one couldn't be found.");
                }
            }

            return new CallLock(semaphore);
        }

        static SemaphoreSecurity CreateLockSecuritySettings()
        {
            var rule = new SemaphoreAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), SemaphoreRights.FullControl, AccessControlType.Allow);
            var security = new SemaphoreSecurity();
            security.AddAccessRule(rule);
            return security;
        }

        static string GenerateDeviceSemaphoreName(DevicePath devicePath)
        {
            string name = devicePath.Value;
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                // Example: \\?\hid#abc becomes ____hid#abc, because backslash and question mark
                // are invalid, which gives Global\____hid#abc.
                name = name.Replace(c, '_');
            }
            name = @"Global\" + name;
            return name;
        }
    }
}
