// Stand-in helper for the Bluetooth device hubs of GNAudio.DeviceApis: lists the machine's device files of
// one kind and the allowed vendors, and raises added/removed as those files come and go.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GNAudio.DeviceApis.Bluetooth;
using GNAudio.DeviceApis.DeviceAbstractions;

namespace Stubs
{
    public abstract class SimulatedDeviceHub<T>
    {
        private readonly string kind;
        private readonly DeviceFilter filter;
        private readonly Func<DeviceFile, T> create;

        public event EventHandler<DeviceEventArgs<T>> DeviceAdded;

        public event EventHandler<DeviceEventArgs<T>> DeviceRemoved;

        internal SimulatedDeviceHub(string kind, DeviceFilter filter, Func<DeviceFile, T> create)
        {
            this.kind = kind;
            this.filter = filter;
            this.create = create;
            SimulatedMachine.WatchDevices((file, added) =>
            {
                if (filter.Allows(file, kind))
                {
                    (added ? DeviceAdded : DeviceRemoved)?.Invoke(this, new DeviceEventArgs<T>(create(file)));
                }
            });
        }

        public Task<IReadOnlyList<T>> GetDevicesAsync(CancellationToken cancellationToken = default) =>
            Task.FromResult<IReadOnlyList<T>>(SimulatedMachine.Devices().Where(d => filter.Allows(d, kind)).Select(create).ToList());
    }
}
