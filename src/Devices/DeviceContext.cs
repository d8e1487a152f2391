/*
 * Wraps one USB HID device so that switch and data input from its top-level collections is raised
 * again as events, with this wrapper as the sender. Start subscribes to every collection and opens
 * it, and Stop unsubscribes and closes it, so the two should be called as a pair. Exceptions
 * thrown by subscribers are logged here instead of reaching the collection that raised the input.
 */
using GNAudio.DeviceApis.DeviceAbstractions;
using GNAudio.DeviceApis.UsbHidDevices;
using System;

namespace Fenlario.DeviceConnector.Devices
{
    using Logging;
    internal class DeviceContext
    {
        private readonly ILogReporter logReporter;

        public event EventHandler<InputSwitchEventArgs> ButtonInputReceived;
        public event EventHandler<InputDataEventArgs> ValueArrayInputReceived;

        public DeviceContext(ILogReporter logReporter, IUsbHidDevice device)
        {
            this.logReporter = logReporter;
            this.Device = device;
        }

        public DeviceInstanceId DeviceInstanceId => Device.DeviceInstanceId;
        public IUsbHidDevice Device { get; }

        public void Start()
        {
            foreach (var item in Device.TopLevelCollections)
            {
                // Subscribing before Open means a handler is already in place for input that
                // arrives as soon as the collection opens.
                item.SwitchInputReceived += OnButtonInputReceived;
                item.DataInputReceived += OnValueArrayInputReceived;
                item.Open();
            }
        }

        public void Stop()
        {
            foreach (var item in Device.TopLevelCollections)
            {
                item.SwitchInputReceived -= OnButtonInputReceived;
                item.DataInputReceived -= OnValueArrayInputReceived;
                item.Close();
            }
        }

        private void OnButtonInputReceived(object sender, InputSwitchEventArgs e)
        {
            try
            {
                // The sender is replaced by this context, and DeviceManagement casts it back to
                // read the device instance ID.
                ButtonInputReceived?.Invoke(this, e);
            }
            catch (Exception ex)
            {
                logReporter.Error(ex);
            }
        }

        private void OnValueArrayInputReceived(object sender, InputDataEventArgs e)
        {
            try
            {
                ValueArrayInputReceived?.Invoke(this, e);
            }
            catch (Exception ex)
            {
                logReporter.Error(ex);
            }
        }
    }
}
