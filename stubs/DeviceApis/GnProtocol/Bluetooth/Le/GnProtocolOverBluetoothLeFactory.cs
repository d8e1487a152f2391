// Stand-in for GNAudio.DeviceApis.GnProtocol.Bluetooth.Le: opens the GNP link to a simulated `ble` device.
using System.Threading.Tasks;
using GNAudio.DeviceApis.Bluetooth.Le;
using Stubs;

namespace GNAudio.DeviceApis.GnProtocol.Bluetooth.Le
{
    public interface IGnProtocolOverBluetoothLeFactory
    {
        Task<IGnProtocol> Create(BluetoothLeDevice device, GnpMutexOptions options = default);
    }

    public sealed class GnProtocolOverBluetoothLeFactory : IGnProtocolOverBluetoothLeFactory
    {
        public Task<IGnProtocol> Create(BluetoothLeDevice device, GnpMutexOptions options = default) =>
            Task.FromResult<IGnProtocol>(new SimulatedGnpLink(device.File));
    }
}
