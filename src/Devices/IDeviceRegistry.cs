using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;

namespace Fenlario.DeviceConnector.Devices
{
    public interface IDeviceRegistry
    {
        /// <summary>
        /// Announces the devices present, and those that come and go from then on.
        /// </summary>
        Task StartAsync(CancellationToken cancellationToken = default);

        /// <exception cref="GNAudio.DeviceApis.DeviceAbstractions.DeviceRemovedException">No such device.</exception>
        IDevice GetDevice(TransportId id);

        bool TryFindDevice(TransportId id, [MaybeNullWhen(false)] out IDevice device);
    }
}
