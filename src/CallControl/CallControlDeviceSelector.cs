/*
 * Chooses the call-control device for a transport id and pairs it with a capture device. When
 * associated devices are supported, the transport id is read as a capture device id and its
 * container id is looked up. Call-control devices in the same container are then found and ranked,
 * with Bluetooth-enumerated ones first. If none is found, or the feature is unsupported, it falls
 * back to the default capture device with no call-control device id.
 */
using GNAudio.DeviceApis.DeviceAbstractions.Queries;
using Fenlario.DeviceConnector.CallControl.CallControlDevices;
using Fenlario.DeviceConnector.Devices;
using Fenlario.DeviceConnector.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Windows.Devices.Enumeration;

namespace Fenlario.DeviceConnector.CallControl
{
    internal class CallControlDeviceSelector : ICallControlDeviceSelector
    {
        private const string ContainerIdPropertyKey = "System.Devices.ContainerId";
        private const string AepContainerIdProperty = "System.Devices.Aep.ContainerId";
        private const string InstanceIdProperty = "System.Devices.DeviceInstanceId";

        private ILogReporter logger;
        private ICaptureDeviceEnumerator captureDeviceEnumerator;

        public CallControlDeviceSelector(ILogReporter logger, ICaptureDeviceEnumerator captureDeviceEnumerator)
        {
            this.logger = logger;
            this.captureDeviceEnumerator = captureDeviceEnumerator;
        }

        public async Task<ICallControlDevice> GetCallControlDevice(TransportId transportId)
        {
            // When this is false, the lookup is skipped entirely and no warning is logged.
            if (FeatureSupport.SupportsAssociatedDevices)
            {
                var device = await FindCallControlDevice(transportId);
                if (device != null)
                {
                    return device;
                }

                await this.logger.Warning($"No call control devices found for {transportId}");
            }

            var defaultAudioCapture = this.captureDeviceEnumerator.GetDefaultDevice();
            await logger.Debug("Call control device not supported. Using mic '" + defaultAudioCapture.Name + "'");
            // The null device id marks that no call-control device backs this result, and the
            // capture device's name is used as the device name.
            return new CallControlDevice(transportId, null, defaultAudioCapture.Name, defaultAudioCapture);
        }

        private async Task<CallControlDevice> FindCallControlDevice(TransportId transportId)
        {
            // Only the association-endpoint container id is requested, since that is all that is
            // needed to find devices in the same container.
            var captureDevice = await DeviceInformation.CreateFromIdAsync(transportId.Value, new[] { AepContainerIdProperty });
            Guid containerId = (Guid)captureDevice.Properties[AepContainerIdProperty];
            IList<DeviceInformation> callControlDevices = await GetCallControlDevicesForContainer(containerId);
            // With several matches, only the highest-ranked one is used, and the full list is
            // logged so the choice can be traced.
            if (callControlDevices.Count > 1)
            {
                await LogCallControlDevices(captureDevice, callControlDevices);
            }

            var callControlDevice = callControlDevices.FirstOrDefault();
            if (callControlDevice == null)
            {
                return null;
            }

            var captureDeviceMatch = this.captureDeviceEnumerator.GetCaptureDeviceForContainer(containerId);
            await logger.Debug($"Using call control device '{callControlDevice.Name}' with mic '{captureDeviceMatch.Name}' ({callControlDevice.Id})");
            return new CallControlDevice(transportId, callControlDevice.Id, callControlDevice.Name, captureDeviceMatch);
        }

        private static async Task<IList<DeviceInformation>> GetCallControlDevicesForContainer(Guid containerId)
        {
            // The call-control selector is narrowed with an equality term on the container id, and
            // instance ids are requested so GetPriority can read them.
            var devices = await DeviceInformation
                .FindAllAsync(
                    AqsLiteral.GetDeviceSelectorForCallControl()
                        .AndEquals(ContainerIdPropertyKey, new AqsGuid(containerId))
                        .Query,
                    new[] { InstanceIdProperty });
            // OrderByDescending is stable, so devices of equal priority keep their enumeration
            // order.
            return devices.OrderByDescending(GetPriority).ToList();
        }

        private async Task LogCallControlDevices(DeviceInformation currentDevice, IList<DeviceInformation> callControlDevices)
        {
            var builder = new StringBuilder();
            builder.AppendLine("Multiple call control devices found for " + currentDevice.Name);
            foreach (var device in callControlDevices)
            {
                builder.AppendLine(" - " + device.Id);
            }

            await logger.Info(builder.ToString());
        }

        private static int GetPriority(DeviceInformation device)
        {
            string instanceId = (string)device.Properties[InstanceIdProperty];
            // For example, an instance id beginning bthenum\ scores 1 because the match ignores
            // case, and one beginning USB\ scores 0, so the Bluetooth device sorts first.
            return instanceId.StartsWith("BTHENUM", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
        }
    }
}
