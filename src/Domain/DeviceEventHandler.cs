/*
 * Turns device-layer happenings into client events on IEventPublisher: attach, detach, HID button
 * input, HID value input and GNP packets. The "gnp" feature switch decides how GnData travels.
 * When on, GnData value input is dropped here and packets go out as EventGnpInput. When off,
 * GnData reaches clients as ordinary HID input and GnpPacketReceived publishes nothing. Removing a
 * USB device also releases its call lock.
 */
using Fenlario.DeviceConnector.Devices;
using Fenlario.DeviceConnector.Gnp;
using Fenlario.DeviceConnector.Logging;
using Fenlario.DeviceConnector.SystemComm.CallLocking;
using Fenlario.NET.Sdk.DeviceConnector.Protocol.Events;
using System.Threading.Tasks;
using GNAudio.DeviceApis.DeviceAbstractions;
using GNAudio.DeviceApis.GnProtocol;
using GNAudio.DeviceApis.UsbDeviceInformation;
using GNAudio.DeviceApis.UsbHidDevices;

namespace Fenlario.DeviceConnector.Domain
{
    class DeviceEventHandler : IDeviceEventPublisher
    {
        private readonly IFeatureSwitchBoard featureSwitchBoard;
        private readonly IEventPublisher eventPublisher;
        private readonly ICallLockManagement callLockManagement;

        public DeviceEventHandler(IFeatureSwitchBoard featureSwitchBoard, IEventPublisher eventPublisher, ICallLockManagement callLockManagement)
        {
            this.featureSwitchBoard = featureSwitchBoard;
            this.eventPublisher = eventPublisher;
            this.callLockManagement = callLockManagement;
        }

        public Task DeviceAdded(IDevice device)
        {
            // Each device type builds its own attach event, adding its connection type and
            // features.
            var eventAttach = device.CreateAttachEvent();

            return eventPublisher.Publish(eventAttach);
        }

        public void DeviceRemoved(IDevice device)
        {
            // A missing serial number becomes an empty string, so detach events never carry a null
            // serial.
            var eventDetach = new EventDetach()
            {
                Id = device.TransportId.Value,
                SerialNumber = device.SerialNumber?.Value ?? string.Empty,
            };

            // Unlike DeviceAdded, the publish task is not returned or awaited, so this method goes
            // on before publishing finishes.
            eventPublisher.Publish(eventDetach);

            // Call locks are released only for USB transports; Bluetooth devices skip this step.
            if (device.TransportId is UsbTransportId hidInstanceId)
            {
                callLockManagement.ReleaseCallLock(hidInstanceId);
            }
        }

        public void ButtonInputReceived(DeviceInstanceId deviceInstanceId, InputSwitchEventArgs e)
        {
            // The pressed state becomes one byte, e.g. a press gives [1] and a release gives [0].
            var eventData = new EventHidInput
            {
                Id = deviceInstanceId.Value,
                UsagePage = e.Usage.UsagePage.Id,
                Usage = e.Usage.Id,
                Value = new[] { e.Value ? (byte)1 : (byte)0 }
            };

            eventPublisher.Publish(eventData);
        }

        public void ValueInputReceived(DeviceInstanceId deviceInstanceId, InputDataEventArgs e)
        {
            // Only the GnData usage is diverted; every other usage, and GnData while the switch is
            // off, falls through to HID input.
            if (e.Usage == Usage.GnProtocol.GnData && featureSwitchBoard.IsEnabled(FeatureName.Gnp))
            {
                // With the GNP feature enabled, GnData input is published as GNP packets instead,
                // so we don't want to publish these events here
                return;
            }

            var eventData = new EventHidInput
            {
                Id = deviceInstanceId.Value,
                UsagePage = e.Usage.UsagePage.Id,
                Usage = e.Usage.Id,
                Value = e.Value
            };

            eventPublisher.Publish(eventData);
        }

        public void GnpPacketReceived(TransportId transportId, GnpPacket packet)
        {
            GnpPacketReceived(transportId, packet.GetBytes());
        }

        /// <summary>
        /// Publishes only while the "gnp" switch is on, because otherwise GnData already reaches
        /// clients through ValueInputReceived.
        /// </summary>
        private void GnpPacketReceived(TransportId id, byte[] packet)
        {
            if (featureSwitchBoard.IsEnabled(FeatureName.Gnp))
            {
                var eventData = new EventGnpInput
                {
                    TransportId = id.Value,
                    CommandData = packet
                };

                eventPublisher.Publish(eventData);
            }
        }
    }
}
