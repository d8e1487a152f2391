/*
 * Raises EventPowerModeChange events from the static SystemEvents.PowerModeChanged event, matching
 * each mode to PowerMode by name without regard to case.
 */
using Fenlario.NET.Sdk.DeviceConnector.Protocol.Events;
using Microsoft.Win32;
using System;

namespace Fenlario.DeviceConnector.Domain
{
    internal sealed class SystemEventsPowerModeMonitor : ISystemEventMonitor, IDisposable
    {
        public event EventHandler<SystemEventArgs> SystemEventEmitted;

        public void Start()
        {
            SystemEvents.PowerModeChanged += SystemEvents_PowerModeChanged;
        }

        private void SystemEvents_PowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            // A mode that has no PowerMode member of the same name is dropped without raising an
            // event.
            if (Enum.TryParse<PowerMode>(e.Mode.ToString(), true, out var mode))
            {
                var systemEvent = new EventPowerModeChange { PowerMode = mode };

                SystemEventEmitted?.Invoke(this, new SystemEventArgs(systemEvent));
            }
        }

        public void Dispose()
        {
            // Unsubscribing matters because the static SystemEvents would otherwise keep this
            // instance referenced.
            SystemEvents.PowerModeChanged -= SystemEvents_PowerModeChanged;
        }
    }
}
