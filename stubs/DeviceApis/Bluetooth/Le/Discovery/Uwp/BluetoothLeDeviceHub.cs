// Stand-in for GNAudio.DeviceApis.Bluetooth.Le.Discovery.Uwp.BluetoothLeDeviceHub: the machine's `ble`
// device files of the allowed vendors (see Stubs.SimulatedDeviceHub).
using Stubs;

namespace GNAudio.DeviceApis.Bluetooth.Le.Discovery.Uwp
{
    public sealed class BluetoothLeDeviceHub : SimulatedDeviceHub<BluetoothLeDevice>, IBluetoothLeDeviceHub
    {
        public BluetoothLeDeviceHub(DeviceFilter filter)
            : base("ble", filter, file => new BluetoothLeDevice(file))
        {
        }
    }
}
