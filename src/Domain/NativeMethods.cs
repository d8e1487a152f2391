/*
 * P/Invoke declarations for the Windows suspend/resume notifications in Powrprof.dll. They include
 * the callback delegate, the subscribe structure that carries it, the registration flag and the
 * power broadcast event types that the callback compares against.
 */
using System;
using System.Runtime.InteropServices;

namespace Fenlario.DeviceConnector.Domain
{
    internal class NativeMethods
    {
        /// <summary>
        /// Matches the native callback shape of a context pointer, an event type and a setting
        /// pointer; the int result is handed back to Windows.
        /// </summary>
        public delegate int DeviceNotifyCallbackRoutine(IntPtr context, int type, IntPtr setting);

        public struct DEVICE_NOTIFY_SUBSCRIBE_PARAMETERS
        {
            public DeviceNotifyCallbackRoutine Callback;
            public IntPtr Context;
        };

        [DllImport("Powrprof.dll", SetLastError = true)]
        public static extern uint PowerRegisterSuspendResumeNotification(uint flags, ref DEVICE_NOTIFY_SUBSCRIBE_PARAMETERS recipient, ref IntPtr registrationHandle);

        [DllImport("Powrprof.dll", SetLastError = true)]
        public static extern uint PowerUnregisterSuspendResumeNotification(IntPtr registrationHandle);

        public const int DEVICE_NOTIFY_CALLBACK = 0x00000002;

        public const int PBT_APMPOWERSTATUSCHANGE = 0x0000000A;
        public const int PBT_APMRESUMEAUTOMATIC = 0x00000012;
        public const int PBT_APMRESUMESUSPEND = 0x00000007;
        public const int PBT_APMSUSPEND = 0x00000004;
        public const int PBT_POWERSETTINGCHANGE = 0x8013;
    }
}
