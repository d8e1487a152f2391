// Stand-in for GNAudio.DeviceApis.GnProtocol.Bluetooth.Classic: opens the GNP link to a simulated `bt` device.
using System.Threading.Tasks;
using GNAudio.DeviceApis.Bluetooth.Classic;
using Stubs;

namespace GNAudio.DeviceApis.GnProtocol.Bluetooth.Classic
{
    public interface IGnProtocolOverBluetoothFactory
    {
        Task<IGnProtocol> CreateAsync(BluetoothDevice device, GnpMutexOptions options = default);
    }

    public sealed class GnProtocolOverBluetoothFactory : IGnProtocolOverBluetoothFactory
    {
        public Task<IGnProtocol> CreateAsync(BluetoothDevice device, GnpMutexOptions options = default) =>
            Task.FromResult<IGnProtocol>(new SimulatedGnpLink(device.File));
    }
}
