using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GNAudio.DeviceApis.DeviceAbstractions;
using Fenlario.NET.Sdk.DeviceConnector.Protocol.Events;

namespace Fenlario.DeviceConnector.Devices
{
    internal class CompositeDeviceRegistry : IDeviceRegistry
    {
        private readonly IList<IDeviceRegistry> deviceRegistries;
        private readonly IEventPublisher eventPublisher;

        public CompositeDeviceRegistry(IEnumerable<IDeviceRegistry> deviceRegistries, IEventPublisher eventPublisher)
        {
            this.deviceRegistries = deviceRegistries.ToArray();
            this.eventPublisher = eventPublisher;
        }

        public async Task StartAsync(CancellationToken cancellationToken = default)
        {
            await Task.WhenAll(deviceRegistries.Select(registry => registry.StartAsync(cancellationToken)));

            // Publish device scan complete event, always do it after the initial device import.
            await eventPublisher.Publish(new EventDeviceScanComplete());
        }

        /// <summary>
        /// Uses <see cref="IDeviceRegistry.TryFindDevice"/> on each registry to find a device by id.
        /// </summary>
        /// <param name="id"></param>
        /// <returns><see cref="IDevice"/> found</returns>
        /// <exception cref="DeviceRemovedException">Thrown if no device found by id</exception>
        public IDevice GetDevice(TransportId id)
        {
            foreach (var registry in deviceRegistries)
            {
                if (registry.TryFindDevice(id, out var device))
                    return device;
            }
            throw new DeviceRemovedException();
        }

        /// <summary>
        /// Uses <see cref="IDeviceRegistry.TryFindDevice"/> on each registry to find a device by id.
        /// </summary>
        /// <param name="id"></param>
        /// <param name="device"></param>
        /// <returns>True if <see cref="IDeviceRegistry"/> found by id, false otherwise</returns>
        public bool TryFindDevice(TransportId id, [MaybeNullWhen(false)] out IDevice device)
        {
            foreach (var registry in deviceRegistries)
            {
                if (registry.TryFindDevice(id, out device))
                    return true;
            }
            device = null;
            return false;
        }
    }
}
