// Stand-in for GNAudio.DeviceApis.Bluetooth.Classic.Discovery.Uwp.BluetoothClassicDeviceHub: the machine's
// `bt` device files of the allowed vendors (see Stubs.SimulatedDeviceHub).
using Stubs;

namespace GNAudio.DeviceApis.Bluetooth.Classic.Discovery.Uwp
{
    public sealed class BluetoothClassicDeviceHub : SimulatedDeviceHub<BluetoothDevice>, IBluetoothDeviceHub
    {
        public BluetoothClassicDeviceHub(DeviceFilter filter)
            : base("bt", filter, file => new BluetoothDevice(file))
        {
        }
    }
}
