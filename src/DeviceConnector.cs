using System;
using System.Threading;
using System.Threading.Tasks;
using Fenlario.DeviceConnector.Devices;
using Fenlario.DeviceConnector.Domain;
using Fenlario.DeviceConnector.Gnp;
using Fenlario.DeviceConnector.Logging;
using Fenlario.DeviceConnector.SoftphoneIntegration;
using Fenlario.DeviceConnector.Utilities;

namespace Fenlario.DeviceConnector
{
    /// <summary>
    /// Runs the Device Connector: announces it is ready, announces the devices, serves the GNP lock
    /// queue and handles the SDK's actions until the SDK closes its stream or Cancel is called;
    /// then disconnects the softphone client.
    /// </summary>
    internal sealed class DeviceConnector : IDisposable
    {
        private readonly ISystemEventHandler systemEventHandler;
        private readonly IDeviceRegistry deviceRegistry;
        private readonly IGnpLockQueue gnpLockQueue;
        private readonly ISdkActionListener actionListener;
        private readonly ILogReporter logReporter;
        private readonly ISoftphoneIntegration softphoneIntegration;
        private readonly CancellationTokenSource cancellation = new CancellationTokenSource();

        public DeviceConnector(
            ISystemEventHandler systemEventHandler,
            IDeviceRegistry deviceRegistry,
            IGnpLockQueue gnpLockQueue,
            ISdkActionListener actionListener,
            ILogReporter logReporter,
            ISoftphoneIntegration softphoneIntegration)
        {
            this.systemEventHandler = systemEventHandler;
            this.deviceRegistry = deviceRegistry;
            this.gnpLockQueue = gnpLockQueue;
            this.actionListener = actionListener;
            this.logReporter = logReporter;
            this.softphoneIntegration = softphoneIntegration;
        }

        public void Cancel()
        {
            cancellation.Cancel();
        }

        public async Task RunAsync()
        {
            systemEventHandler.Start();

            var listener = actionListener.ListenForActions(cancellation.Token);
            using var listenerDone = listener.CancelWhenDone();
            using var running = CancellationTokenSource.CreateLinkedTokenSource(cancellation.Token, listenerDone.Token);
            var lockQueue = gnpLockQueue.Start(running.Token);

            try
            {
                await logReporter.MeasureAsync("Initial device scan", () => deviceRegistry.StartAsync(running.Token), running.Token);
                await new[] { listener, lockQueue }.WhenAllOrCancelled(running.Token);
            }
            catch (OperationCanceledException)
            {
                // The SDK closed its stream, or the Device Connector was told to stop.
            }

            // The lock queue ends on that cancellation; it must end before its services are disposed.
            await Task.WhenAny(lockQueue);

            softphoneIntegration.DisconnectClient();
        }

        public void Dispose()
        {
            cancellation.Dispose();
        }
    }
}
