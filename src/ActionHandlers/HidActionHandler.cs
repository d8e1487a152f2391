/*
 * Turns HID actions into reports on USB devices. Each action's Id is parsed as a UsbTransportId,
 * and its UsagePage and Usage are combined into a Usage. Output values take one of three paths: a
 * single 0 or 1 byte becomes a button report, GnData goes to the fragment dispatcher, and anything
 * else becomes an array value report. Feature actions set a boolean feature report, or read one
 * and publish it as an EventResponseHidFeature. Exceptions are logged and the action still counts
 * as handled.
 */
using System.Threading.Tasks;
using GNAudio.DeviceApis.DeviceAbstractions;
using GNAudio.DeviceApis.UsbDeviceInformation;
using GNAudio.DeviceApis.UsbHidDevices.Descriptors;
using Fenlario.DeviceConnector.Devices;
using Fenlario.NET.Sdk.DeviceConnector.Protocol.Actions;
using Fenlario.NET.Sdk.DeviceConnector.Protocol.Events;
using Fenlario.DeviceConnector.Logging;
using Fenlario.DeviceConnector.Gnp;

namespace Fenlario.DeviceConnector.ActionHandlers
{
    internal class HidActionHandler : IActionHandler
    {
        private IHidDeviceRegistry hidDeviceRegistry;
        private IEventPublisher eventPublisher;
        private ILogReporter logger;
        private IGnpFragmentDispatcher gnpDispatcher;

        public HidActionHandler(IHidDeviceRegistry hidDeviceRegistry, IEventPublisher eventPublisher, ILogReporter logger, IGnpFragmentDispatcher gnpDispatcher)
        {
            this.hidDeviceRegistry = hidDeviceRegistry;
            this.eventPublisher = eventPublisher;
            this.logger = logger;
            this.gnpDispatcher = gnpDispatcher;
        }

        public async Task<bool> HandleAsync(ActionBase action)
        {
            try
            {
                return action switch
                {
                    ActionHidOutput hidOutput => await HandleHidOutput(hidOutput),
                    ActionSetHidFeature setFeature => await HandleSetFeature(setFeature),
                    ActionRequestHidFeature getFeature => await HandleGetFeature(getFeature),
                    _ => false
                };
            }
            catch (DeviceRemovedException)
            {
                await logger.Warning("The operation cannot be completed, the device has been removed.");
            }
            catch (HidReportDescriptorException hidReportDescriptorException)
            {
                await logger.Error("The operation is not supported for this device: " + hidReportDescriptorException.Message);
            }
            catch (System.Exception e)
            {
                await logger.Error(e);
            }

            // Reached only after a logged exception; unknown action types return false from the
            // switch above instead.
            return true;
        }

        private async Task<bool> HandleHidOutput(ActionHidOutput hidOutput)
        {
            // A non-USB Id makes Parse throw, and that exception is logged by the general catch in
            // HandleAsync.
            var transportId = UsbTransportId.Parse(hidOutput.Id);
            Usage usage = Usage.Get(hidOutput.UsagePage, hidOutput.Usage);

            // Example: Value {1} sends a pressed button (true) and {0} a released one. {2} or {0,
            // 1} go to the array value report instead.
            if (IsBinaryReportItem(usage, hidOutput.Value))
            {
                await this.hidDeviceRegistry.SendButtonReportAsync(transportId, usage, hidOutput.Value[0] > 0);
            }
            else if (usage == Usage.GnProtocol.GnData)
            {
                // GnData received from the SDK may arrive in fragments
                this.gnpDispatcher.SendPacketFragment(transportId, hidOutput.Value);
            }
            else
            {
                // Covers multi-byte values, single bytes of 2 or more and empty arrays, for any
                // usage other than GnData.
                this.hidDeviceRegistry.SendArrayValueReport(transportId, usage, hidOutput.Value);
            }

            return true;
        }

        /// <summary>
        /// True only for exactly one byte holding 0 or 1. GnData is excluded, so a one-byte GnData
        /// fragment still reaches the fragment dispatcher.
        /// </summary>
        private static bool IsBinaryReportItem(Usage usage, byte[] data)
        {
            return data.Length == 1 && data[0] < 2 && usage != Usage.GnProtocol.GnData;
        }

        private Task<bool> HandleSetFeature(ActionSetHidFeature setFeature)
        {
            var transportId = UsbTransportId.Parse(setFeature.Id);
            Usage usage = Usage.Get(setFeature.UsagePage, setFeature.Usage);

            // Any positive value sets the feature to true; 0 or a negative value sets false.
            hidDeviceRegistry.SetFeatureReport(transportId, usage, setFeature.Value > 0);

            return Task.FromResult(true);
        }
        
        private Task<bool> HandleGetFeature(ActionRequestHidFeature getFeature)
        {
            var transportId = UsbTransportId.Parse(getFeature.Id);
            Usage usage = Usage.Get(getFeature.UsagePage, getFeature.Usage);

            bool value = hidDeviceRegistry.GetFeatureReport(transportId, usage);

            // The request token is echoed back so the requester can match this response, and the
            // boolean is sent as 1 or 0.
            var response = new EventResponseHidFeature
                               {
                                   Token = getFeature.Token,
                                   Value = value ? 1 : 0
                               };

            this.eventPublisher.Publish(response);

            return Task.FromResult(true);
        }
    }
}
