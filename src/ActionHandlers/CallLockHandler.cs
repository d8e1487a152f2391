/*
 * Serves call-lock requests and releases for USB devices. The transport ID must parse as a
 * UsbTransportId, otherwise the action returns false. A request also needs a device path from the
 * HID registry; if none is found it returns false without any response. Otherwise it tries to
 * acquire the lock and publishes an EventResponseCallLock carrying the outcome. A release only
 * parses the ID and releases the lock, with no registry lookup and no response event.
 */
using System.Threading.Tasks;
using GNAudio.DeviceApis.UsbDeviceInformation;
using Fenlario.DeviceConnector.Devices;
using Fenlario.DeviceConnector.Logging;
using Fenlario.DeviceConnector.SystemComm.CallLocking;
using Fenlario.NET.Sdk.DeviceConnector.Protocol.Actions;
using Fenlario.NET.Sdk.DeviceConnector.Protocol.Events;

namespace Fenlario.DeviceConnector.ActionHandlers
{
    internal class CallLockHandler : IActionHandler
    {
        private readonly ILogReporter logger;
        private readonly IHidDeviceRegistry deviceRegistry;
        private readonly ICallLockManagement callLockManagement;
        private readonly IEventPublisher eventPublisher;

        public CallLockHandler(
            ILogReporter logger,
            IHidDeviceRegistry deviceRegistry,
            ICallLockManagement callLockManagement,
            IEventPublisher eventPublisher)
        {
            this.logger = logger;
            this.deviceRegistry = deviceRegistry;
            this.callLockManagement = callLockManagement;
            this.eventPublisher = eventPublisher;
        }

        public Task<bool> HandleAsync(ActionBase action)
        {
            return action switch
            {
                ActionRequestCallLock callLockRequest => HandleCallLockRequest(callLockRequest),
                ActionReleaseCallLock callLockRelease => HandleCallLockRelease(callLockRelease),
                _ => Task.FromResult(false),
            };
        }

        private Task<bool> HandleCallLockRequest(ActionRequestCallLock callLockRequest)
        {
            // A transport ID that fails to parse is logged at debug level and reported as not
            // handled.
            if (!TryParseTransportId(callLockRequest.TransportId, out UsbTransportId? instanceId))
            {
                logger.Debug($"Call lock request with non-USB transport ID is ignored: {callLockRequest.TransportId}");
                return Task.FromResult(false);
            }

            DevicePath? devicePath = this.deviceRegistry.GetDevicePath(instanceId);
            // An unknown USB device yields false and no response event, so the requester gets no
            // acquired/not-acquired answer.
            if (devicePath == null)
            {
                return Task.FromResult(false);
            }
            
            // The outcome is published whether or not the lock was taken, and the method returns
            // true in both cases because the request was answered.
            bool lockAcquired = this.callLockManagement.TryAcquireCallLock(instanceId, devicePath);
            var callLockAcquired = new EventResponseCallLock
            {
                TransportId = callLockRequest.TransportId,
                Acquired = lockAcquired
            };
            eventPublisher.Publish(callLockAcquired);
            
            return Task.FromResult(true);
        }

        /// <summary>
        /// Any exception from UsbTransportId.Parse counts as a non-USB ID; the out value is then
        /// null.
        /// </summary>
        private static bool TryParseTransportId(string transportId, out UsbTransportId? instanceId)
        {
            try
            {
                instanceId = UsbTransportId.Parse(transportId);
                return true;
            }
            catch
            {
                instanceId = null;
                return false;
            }
        }

        private Task<bool> HandleCallLockRelease(ActionReleaseCallLock callLockRelease)
        {
            if (!TryParseTransportId(callLockRelease.TransportId, out UsbTransportId? instanceId))
            {
                return Task.FromResult(false);
            }

            this.callLockManagement.ReleaseCallLock(instanceId);
            
            return Task.FromResult(true);
        }
    }
}
