/*
 * Handles ActionSetSoftphoneInfo. Every such action is added to the softphone registry, but the
 * softphone integration is connected only once: with the action's Id as a GUID, its name and this
 * assembly's version. On that first connection it hooks focus changes to publish
 * EventSoftphoneInFocus. If Fenlario Direct is not installed, it forces the app into focus. It
 * then publishes the starting focus state. Later actions, once connected, only update the
 * registry.
 */
using System;
using System.Reflection;
using System.Threading.Tasks;
using System.Linq;
using Fenlario.DeviceConnector.SoftphoneIntegration;
using Fenlario.DeviceConnector.SystemComm.FenlarioDirect;
using Fenlario.NET.Sdk.DeviceConnector.Protocol.Actions;
using Fenlario.NET.Sdk.DeviceConnector.Protocol.Events;

namespace Fenlario.DeviceConnector.ActionHandlers
{
    internal class SoftphoneHandler : IActionHandler
    {
        private readonly ISoftphoneIntegration softphoneIntegration;
        private readonly IFenlarioDirectHelper fenlarioDirectHelper;
        private readonly IEventPublisher eventPublisher;
        private readonly ISoftphoneRegistry softphoneRegistry;

        public SoftphoneHandler(ISoftphoneIntegration softphoneIntegration, IFenlarioDirectHelper fenlarioDirectHelper, IEventPublisher eventPublisher, ISoftphoneRegistry softphoneRegistry)
        {
            this.softphoneIntegration = softphoneIntegration;
            this.fenlarioDirectHelper = fenlarioDirectHelper;
            this.eventPublisher = eventPublisher;
            this.softphoneRegistry = softphoneRegistry;
        }

        public Task<bool> HandleAsync(ActionBase action)
        {
            if (action is not ActionSetSoftphoneInfo setSoftphoneInfoAction)
            {
                return Task.FromResult(false);
            }

            // Registration happens before the connection check, so repeated actions still update
            // the registry.
            this.softphoneRegistry.Register(setSoftphoneInfoAction);

            if (softphoneIntegration.Connected)
            {
                // Subsequent register from the same process is ignored.
                return Task.FromResult(true);
            }

            // new Guid throws FormatException for an Id that is not a GUID; nothing here catches
            // it.
            softphoneIntegration.ConnectClient(new Guid(setSoftphoneInfoAction.Id), setSoftphoneInfoAction.Name, typeof(SoftphoneHandler).Assembly.GetName().Version);
            // Assigned, not added, so this callback replaces any handler set earlier on the
            // integration.
            softphoneIntegration.InFocusChanged = inFocus => { SendInFocusUpdate(inFocus); };

            if (!fenlarioDirectHelper.IsFenlarioDirectInstalled())
            {
                softphoneIntegration.IsInFocus = true; // By default app is considered in focus if no Fenlario Direct is installed.
            }
            
            // Sent after the focus default is applied, so listeners learn the starting state
            // without waiting for a focus change.
            SendInFocusUpdate(softphoneIntegration.IsInFocus);
            
            return Task.FromResult(true);
        }

        private void SendInFocusUpdate(bool inFocus)
        {
            EventSoftphoneInFocus inFocusEvent = new EventSoftphoneInFocus { InFocus = inFocus };
            this.eventPublisher.Publish(inFocusEvent);
        }
    }
}
