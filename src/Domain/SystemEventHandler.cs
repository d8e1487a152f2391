/*
 * Connects every registered ISystemEventMonitor to the event publisher and announces that the
 * service is ready. Start subscribes to each monitor before starting it, so events raised during a
 * monitor's Start are not lost. It then publishes an EventReady carrying the informational
 * version, the IsFenlarioDirectInstalled result and the GNP feature. Dispose only unsubscribes and
 * leaves the monitors themselves running.
 */
using Fenlario.DeviceConnector.Logging;
using Fenlario.DeviceConnector.SystemComm.FenlarioDirect;
using Fenlario.NET.Sdk.DeviceConnector.Protocol.Events;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Fenlario.DeviceConnector.Domain
{
    sealed class SystemEventHandler : ISystemEventHandler, IDisposable
    {
        private ILogReporter logReporter;

        private IEventPublisher eventPublisher;
        private IFenlarioDirectHelper fenlarioDirectHelper;

        private readonly ISystemEventMonitor[] systemMonitors;

        public SystemEventHandler(ILogReporter logReporter, IEventPublisher eventPublisher, IFenlarioDirectHelper fenlarioDirectHelper, IEnumerable<ISystemEventMonitor> systemMonitors)
        {
            this.logReporter = logReporter;
            this.eventPublisher = eventPublisher;
            this.fenlarioDirectHelper = fenlarioDirectHelper;

            // Copied to an array so that Start and Dispose work on the same monitor instances,
            // even if the enumerable is lazy.
            this.systemMonitors = systemMonitors.ToArray();
        }

        public void Start()
        {
            foreach (var monitor in systemMonitors)
            {
                monitor.SystemEventEmitted += Monitor_SystemEventEmitted;
                monitor.Start();
            }

            var eventReady = new EventReady
            {
                Version = GetAssemblyVersion(),
                FenlarioDirectInstalled = fenlarioDirectHelper.IsFenlarioDirectInstalled(),
                Features = new ProtocolFeatureRegistry
                {
                    Gnp = new GnpFeatureConfiguration()
                }
            };

            eventPublisher.Publish(eventReady);
        }

        private void Monitor_SystemEventEmitted(object sender, SystemEventArgs e)
        {
            // Only exceptions thrown synchronously by Publish are caught and logged with the event
            // name; the returned task is not awaited.
            try
            {
                eventPublisher.Publish(e.SystemEvent);
            }
            catch (Exception ex)
            {
                logReporter.Error(ex, "Failed to publish system event " + e.SystemEvent.Event);
            }
        }

        private static string GetAssemblyVersion()
        {
            // Reads AssemblyInformationalVersionAttribute from the assembly that contains Program.
            return typeof(Program).Assembly.GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false).OfType<AssemblyInformationalVersionAttribute>().FirstOrDefault().InformationalVersion;
        }

        public void Dispose()
        {
            foreach (var monitor in systemMonitors)
            {
                monitor.SystemEventEmitted -= Monitor_SystemEventEmitted;
            }
        }
    }
}
