// Stand-in for the USB scanner of GNAudio.DeviceApis.UsbDeviceScanning: it finds the simulated machine's
// hid and usb device files of the configured vendor and raises them as they come and go.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using Stubs;

namespace GNAudio.DeviceApis.UsbDeviceScanning
{
    public interface IUsbDeviceScanner
    {
        event EventHandler<UsbHidDeviceEventArgs> UsbHidDeviceAdded;
        event EventHandler<UsbHidDeviceEventArgs> UsbHidDeviceRemoved;
        event EventHandler<UsbDeviceEventArgs> UsbDeviceAdded;
        event EventHandler<UsbDeviceEventArgs> UsbDeviceRemoved;

        void Start();
        void Stop();
    }

    public static class UsbDeviceScannerServiceCollectionExtensions
    {
        public static IServiceCollection AddUsbDeviceScanner(this IServiceCollection services, DeviceScannerConfiguration configuration)
        {
            return services.AddSingleton<IUsbDeviceScanner>(_ => new UsbDeviceScanner(configuration));
        }
    }

    internal sealed class UsbDeviceScanner : IUsbDeviceScanner
    {
        private readonly DeviceScannerConfiguration configuration;
        private readonly object sync = new object();
        private readonly Dictionary<string, UsbDeviceInfo> present = new Dictionary<string, UsbDeviceInfo>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<Delegate> announced = new HashSet<Delegate>();
        private int starts;

        public event EventHandler<UsbHidDeviceEventArgs> UsbHidDeviceAdded;
        public event EventHandler<UsbHidDeviceEventArgs> UsbHidDeviceRemoved;
        public event EventHandler<UsbDeviceEventArgs> UsbDeviceAdded;
        public event EventHandler<UsbDeviceEventArgs> UsbDeviceRemoved;

        public UsbDeviceScanner(DeviceScannerConfiguration configuration)
        {
            this.configuration = configuration;
            SimulatedMachine.WatchDevices(OnDeviceFile);
        }

        /// <summary>
        /// Each Start announces the devices present to the handlers that have not had them yet (several
        /// registries share one scanner and start it in turn), then adds the devices found since.
        /// </summary>
        public void Start()
        {
            lock (sync)
            {
                starts++;
                Announce(UsbHidDeviceAdded, present.Values.OfType<UsbHidDeviceInfo>().Select(d => new UsbHidDeviceEventArgs(d)));
                Announce(UsbDeviceAdded, present.Values.Where(IsPlainUsb).Select(d => new UsbDeviceEventArgs(d)));
                foreach (var file in SimulatedMachine.Devices())
                {
                    OnDeviceFile(file, true);
                }
            }
        }

        public void Stop()
        {
            lock (sync)
            {
                if (starts > 0 && --starts == 0)
                {
                    present.Clear();
                    announced.Clear();
                }
            }
        }

        private void Announce<T>(EventHandler<T> handlers, IEnumerable<T> devices)
        {
            foreach (var handler in handlers?.GetInvocationList() ?? new Delegate[0])
            {
                if (announced.Add(handler))
                {
                    foreach (var device in devices)
                    {
                        ((EventHandler<T>)handler)(this, device);
                    }
                }
            }
        }

        private void OnDeviceFile(DeviceFile file, bool attached)
        {
            lock (sync)
            {
                if (starts == 0 || file.Id == null || (file.Kind != "hid" && file.Kind != "usb") || file.VendorId != configuration.VendorId.Id)
                {
                    return;
                }

                if (attached && !present.ContainsKey(file.Id))
                {
                    var device = file.Kind == "hid" ? new UsbHidDeviceInfo(file) : new UsbDeviceInfo(file);
                    present.Add(file.Id, device);
                    if (device is UsbHidDeviceInfo hid)
                    {
                        UsbHidDeviceAdded?.Invoke(this, new UsbHidDeviceEventArgs(hid));
                    }
                    if (IsPlainUsb(device))
                    {
                        UsbDeviceAdded?.Invoke(this, new UsbDeviceEventArgs(device));
                    }
                }
                else if (!attached && present.TryGetValue(file.Id, out var device))
                {
                    present.Remove(file.Id);
                    if (device is UsbHidDeviceInfo hid)
                    {
                        UsbHidDeviceRemoved?.Invoke(this, new UsbHidDeviceEventArgs(hid));
                    }
                    if (IsPlainUsb(device))
                    {
                        UsbDeviceRemoved?.Invoke(this, new UsbDeviceEventArgs(device));
                    }
                }
            }
        }

        private bool IsPlainUsb(UsbDeviceInfo device) => !(device is UsbHidDeviceInfo) || configuration.PublishHidAsUsb;
    }
}
