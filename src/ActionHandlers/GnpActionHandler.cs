/*
 * Handles two GNP actions: ActionUseGnp turns on the "gnp" feature switch, and ActionGnpOutput
 * sends the command bytes to the device through the GNP dispatcher. Forwarding only happens once
 * the switch is on, so a command that arrives before any ActionUseGnp is dropped with a warning.
 * Device removal and any other exception are logged, and the action is still reported as handled.
 */
using System;
using System.Threading.Tasks;
using GNAudio.DeviceApis.DeviceAbstractions;
using Fenlario.DeviceConnector.Devices;
using Fenlario.DeviceConnector.Logging;
using Fenlario.NET.Sdk.DeviceConnector.Protocol.Actions;
using Fenlario.DeviceConnector.Gnp;

namespace Fenlario.DeviceConnector.ActionHandlers
{
    internal class GnpActionHandler : IActionHandler
    {
        private readonly IFeatureSwitchBoard featureSwitchBoard;
        private readonly ILogReporter logger;
        private readonly IGnpDispatcher gnpDispatcher;        
        public GnpActionHandler(IFeatureSwitchBoard featureSwitchBoard, ILogReporter logger, IGnpDispatcher gnpDispatcher)
        {
            this.featureSwitchBoard = featureSwitchBoard;
            this.logger = logger;
            this.gnpDispatcher = gnpDispatcher;
        }

        public async Task<bool> HandleAsync(ActionBase action)
        {
            try
            {
                // False only for action types other than the two GNP ones.
                return action switch
                {
                    ActionGnpOutput gnpCommand => await ForwardGnpCommandToDevice(gnpCommand),
                    ActionUseGnp gnpFeatureEnabler => await UseGnpFeature(),
                    _ => false
                };
            }
            catch (DeviceRemovedException)
            {
                await logger.Warning("The operation cannot be completed, the device has been removed.");
            }
            catch (Exception exception)
            {
                await logger.Error(exception);
            }

            // Reached after a logged exception, so a failed send still counts as handled.
            return true;
        }

        private Task<bool> UseGnpFeature()
        {
            featureSwitchBoard.Enable(FeatureName.Gnp);
            return Task.FromResult(true);
        }

        private async Task<bool> ForwardGnpCommandToDevice(ActionGnpOutput gnpCommand)
        {
            // A disabled feature drops the command with a warning but returns true, so no other
            // handler is tried for it.
            if (!featureSwitchBoard.IsEnabled(FeatureName.Gnp))
            {
                await logger.Warning("Cannot send GNP command. GNP feature is not enabled.");
                return true;
            }            

            var transportId = new TransportId(gnpCommand.TransportId);
            await gnpDispatcher.SendGnpPacket(transportId, gnpCommand.CommandData);
            return true;
        }
    }
}
