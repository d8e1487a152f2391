/*
 * Reports system suspend and resume as EventPowerModeChange events by registering a callback with
 * Powrprof. Start builds the subscribe structure, registers it and logs the returned error if
 * registration fails. The callback maps event types to PowerMode and raises SystemEventEmitted,
 * ignoring all other types. Dispose unregisters the callback and frees the unmanaged buffer.
 */
using Fenlario.DeviceConnector.Logging;
using Fenlario.NET.Sdk.DeviceConnector.Protocol.Events;
using System;
using System.Runtime.InteropServices;

namespace Fenlario.DeviceConnector.Domain
{
    internal sealed class PowrprofPowerModeMonitor : ISystemEventMonitor, IDisposable
    {
        private readonly ILogReporter logger;

        /// <summary>
        /// Filled in by the registration call; it stays zero if Start never ran, and Dispose checks
        /// for that.
        /// </summary>
        private IntPtr registrationHandle;
        private IntPtr recipientPointer;

        // this reference is needed to prevent the delegate from being garbage-collected
        private NativeMethods.DeviceNotifyCallbackRoutine callback;

        public event EventHandler<SystemEventArgs> SystemEventEmitted;

        public PowrprofPowerModeMonitor(ILogReporter logger)
        {
            this.logger = logger;
        }

        public void Start()
        {
            callback = DeviceNotifyCallback;

            var recipient = new NativeMethods.DEVICE_NOTIFY_SUBSCRIBE_PARAMETERS
            {
                Callback = callback,
                Context = IntPtr.Zero
            };

            // A copy of the structure is also placed in unmanaged memory, which Dispose frees.
            recipientPointer = Marshal.AllocHGlobal(Marshal.SizeOf(recipient));
            Marshal.StructureToPtr(recipient, recipientPointer, false);

            var status = NativeMethods.PowerRegisterSuspendResumeNotification(NativeMethods.DEVICE_NOTIFY_CALLBACK, ref recipient, ref registrationHandle);
            if (status != 0)
            {
                // The registration returns the Win32 error code itself.
                logger.Error("Could not register for power notifications: " + status);
            }
        }

        public void Dispose()
        {
            if (registrationHandle != IntPtr.Zero)
            {
                NativeMethods.PowerUnregisterSuspendResumeNotification(registrationHandle);
            }

            if (recipientPointer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(recipientPointer);
            }
        }

        private int DeviceNotifyCallback(IntPtr context, int type, IntPtr setting)
        {
            try
            {
                // PBT_APMSUSPEND becomes Suspend and both resume types become Resume; anything
                // else, e.g. PBT_APMPOWERSTATUSCHANGE, gives null and raises no event.
                PowerMode? powerMode = type switch
                {
                    NativeMethods.PBT_APMSUSPEND => PowerMode.Suspend,
                    NativeMethods.PBT_APMRESUMEAUTOMATIC or NativeMethods.PBT_APMRESUMESUSPEND => PowerMode.Resume,
                    _ => null,
                };

                if (powerMode.HasValue)
                {
                    var systemEvent = new EventPowerModeChange { PowerMode = powerMode.Value };

                    SystemEventEmitted?.Invoke(this, new SystemEventArgs(systemEvent));
                }
            }
            catch (Exception e)
            {
                logger.Error(e, "Error occurred in power mode callback");
            }

            // Returns 0 whether or not an event was raised or an error was logged.
            return 0;
        }
    }
}
