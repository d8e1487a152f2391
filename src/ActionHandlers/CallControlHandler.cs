/*
 * Routes call-control actions to one CallControlSession per transport ID. These actions are start,
 * signal incoming, end, accept, reject, mute, unmute, hold and resume. Start, signal-incoming and
 * end create a session on demand: GetSessionOrCreateNew picks the call-control device, registers
 * it for volume changes and builds a fresh call coordinator for it. The other actions need an
 * existing session and throw NoCallControlSessionException otherwise. The session dictionary is
 * guarded by an async lock, and a session is removed and disposed once ending a call leaves it
 * with no calls. HandleAsync logs invalid-state and missing-session failures and still reports the
 * action as handled.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Fenlario.DeviceConnector.CallControl;
using Fenlario.DeviceConnector.CallControl.ApiAdapter;
using Fenlario.DeviceConnector.CallControl.CallControlDevices;
using Fenlario.DeviceConnector.Devices;
using Fenlario.DeviceConnector.Logging;
using Fenlario.DeviceConnector.SoftphoneIntegration;
using Fenlario.DeviceConnector.Utilities;
using Fenlario.NET.Sdk.DeviceConnector.Protocol.Actions;
using Fenlario.NET.Sdk.DeviceConnector.Protocol.Actions.CallControl;

namespace Fenlario.DeviceConnector.ActionHandlers
{
    internal sealed class CallControlHandler : IActionHandler, IDisposable
    {
        private readonly IEventPublisher eventPublisher;
        private readonly ILogReporter logger;
        private readonly ICallCoordinatorFactory callCoordinatorFactory;
        /// <summary>
        /// Guards callControlSessions for lookup, creation and removal only; the calls on a session
        /// itself run after the lock is released.
        /// </summary>
        private readonly AsyncLockContext lockContext;
        /// <summary>
        /// One session per raw transport ID string; entries are added only in GetSessionOrCreateNew
        /// and removed in HandleEndCall or Dispose.
        /// </summary>
        private readonly Dictionary<string, CallControlSession> callControlSessions;
        private readonly ICallControlDeviceSelector deviceSelector;
        private readonly ISoftphoneRegistry softphoneRegistry;

        public CallControlHandler(IEventPublisher eventPublisher, ILogReporter logReporter,
            ICallCoordinatorFactory callCoordinatorFactory, ICallControlDeviceSelector deviceSelector, ISoftphoneRegistry softphoneRegistry)
        {
            this.eventPublisher = eventPublisher;
            logger = logReporter;
            this.callCoordinatorFactory = callCoordinatorFactory;
            this.deviceSelector = deviceSelector;
            this.softphoneRegistry = softphoneRegistry;
            lockContext = new AsyncLockContext();
            callControlSessions = new Dictionary<string, CallControlSession>();
        }

        /// <summary>
        /// Disposes every remaining session and empties the map without taking the async lock.
        /// </summary>
        public void Dispose()
        {
            foreach (CallControlSession callControlSession in callControlSessions.Values)
            {
                callControlSession.Dispose();
            }
            
            callControlSessions.Clear();
        }

        /// <summary>
        /// Returns false only for action types this handler does not know. Handled actions return
        /// true, including ones that failed with InvalidCallStateException or
        /// NoCallControlSessionException; any other exception propagates to the caller.
        /// </summary>
        public async Task<bool> HandleAsync(ActionBase action)
        {            
            try
            {
                // The selected task is awaited inside the try so that exceptions thrown by the
                // individual handlers reach the catch blocks below.
                return await (action switch
                {
                    StartCallAction startCallAction => HandleStartCall(startCallAction),
                    SignalIncomingCallAction signalIncomingCallAction => HandleSignalIncomingCall(signalIncomingCallAction),
                    EndCallAction endCallAction => HandleEndCall(endCallAction),
                    AcceptIncomingCallAction acceptIncomingCallAction => HandleAcceptIncomingCall(acceptIncomingCallAction),
                    RejectIncomingCallAction rejectIncomingCallAction => HandleRejectIncomingCall(rejectIncomingCallAction),
                    MuteAction muteAction => HandleMuteAction(muteAction),
                    UnmuteAction unmuteAction => HandleUnmuteAction(unmuteAction),
                    HoldAction holdAction => HandleHoldAction(holdAction),
                    ResumeAction resumeAction => HandleResumeAction(resumeAction),
                    _ => Task.FromResult(false),
                });
            }
            catch (InvalidCallStateException invalidCallStateException)
            {
                logger.Warning(invalidCallStateException.Message);
            }
            catch (NoCallControlSessionException)
            {
                logger.Error("No active call session found for the given transport ID.");
            }

            // Reached only after one of the two caught exceptions, so a failed call-control action
            // still counts as consumed.
            return true;
        }
        
        private async Task<bool> HandleStartCall(StartCallAction startCallAction)
        {
            CallControlSession session = await GetSessionOrCreateNew(startCallAction.TransportId);
            
            await session.StartCall(startCallAction.CallId);
            return true;
        }

        private async Task<bool> HandleEndCall(EndCallAction endCallAction)
        {
            // Uses the creating lookup, so an end for an unknown transport first builds a session.
            // That new session has no calls, so the check below removes and disposes it again.
            CallControlSession session = await GetSessionOrCreateNew(endCallAction.TransportId);
            
            session.EndCall(endCallAction.CallId);
            // The removal is keyed by transport ID and happens under the lock, while the HasCalls
            // check itself is made before the lock is taken.
            if (!session.HasCalls) 
            {
                using (await lockContext.Lock())
                {
                    callControlSessions.Remove(endCallAction.TransportId);
                    session.Dispose();
                }
            }
            
            return true;
        }

        private async Task<bool> HandleSignalIncomingCall(SignalIncomingCallAction signalIncomingCallAction)
        {
            CallControlSession session = await GetSessionOrCreateNew(signalIncomingCallAction.TransportId);
            
            // The SDK gives the ring timeout in milliseconds, so 30000 becomes a 30-second
            // TimeSpan.
            await session.SignalIncomingCall(
                signalIncomingCallAction.CallId,
                TimeSpan.FromMilliseconds(signalIncomingCallAction.RingTimeoutMs));
            return true;
        }

        private async Task<bool> HandleRejectIncomingCall(RejectIncomingCallAction rejectIncomingCallAction)
        {
            // Accepting, rejecting, holding, resuming, muting and unmuting never create a session;
            // an unknown transport throws NoCallControlSessionException from GetSession.
            CallControlSession session = await GetSession(rejectIncomingCallAction.TransportId);
            
            session.RejectIncomingCall(rejectIncomingCallAction.CallId); 
            return true;
        }

        private async Task<bool> HandleAcceptIncomingCall(AcceptIncomingCallAction acceptIncomingCallAction)
        {
            CallControlSession session = await GetSession(acceptIncomingCallAction.TransportId);
            
            session.AcceptIncomingCall(acceptIncomingCallAction.CallId);
            return true;
        }

        private async Task<bool> HandleHoldAction(HoldAction holdAction)
        {
            // Only CallNotFoundException is swallowed here, so holding an unknown call ID counts
            // as handled. A missing session still throws NoCallControlSessionException out to
            // HandleAsync.
            try
            {
                CallControlSession session = await GetSession(holdAction.TransportId);
                session.Hold(holdAction.CallId);
            }
            catch (CallNotFoundException)
            {
            }

            return true;
        }

        private async Task<bool> HandleResumeAction(ResumeAction resumeAction)
        {
            CallControlSession session = await GetSession(resumeAction.TransportId);
            
            session.Resume(resumeAction.CallId);
            return true;
        }

        private async Task<bool> HandleMuteAction(MuteAction muteAction)
        {
            CallControlSession session = await GetSession(muteAction.TransportId);
            
            // Mute and unmute act on the whole session; the action's call ID is not used.
            session.Mute();
            return true;
        }

        private async Task<bool> HandleUnmuteAction(UnmuteAction unmuteAction)
        {
            CallControlSession session = await GetSession(unmuteAction.TransportId);
            
            session.Unmute();
            return true;
        }

        /// <summary>
        /// The lock stays held until the method returns, across the awaited device selection and
        /// logging. This way two concurrent actions for the same transport cannot both create a
        /// session.
        /// </summary>
        private async Task<CallControlSession> GetSessionOrCreateNew(string transportId)
        {
            using IDisposable _ = await lockContext.Lock();
            if (callControlSessions.TryGetValue(transportId, out CallControlSession existingSession))
            {
                return existingSession;
            }

            ICallControlDevice callControlDevice = await this.deviceSelector.GetCallControlDevice(new TransportId(transportId));
            await logger.Debug($"Register volume changes for device: {callControlDevice.Name}");
            // The selected device is registered for volume changes before its session exists, once
            // per session created.
            callControlDevice.RegisterForVolumeChanges();
            // Each session gets its own coordinator from the factory rather than a shared one.
            ICallCoordinator callCoordinator = callCoordinatorFactory.Create();
            CallControlSession callControlSession =
                new CallControlSession(eventPublisher, logger, callCoordinator, this.softphoneRegistry, callControlDevice);
            callControlSessions.Add(transportId, callControlSession);

            return callControlSession;
        }

        /// <summary>
        /// Looks up without creating; the NoCallControlSessionException it throws is turned into an
        /// error log by HandleAsync.
        /// </summary>
        private async Task<CallControlSession> GetSession(string transportId)
        {
            using IDisposable _ = await lockContext.Lock();
            if (!callControlSessions.TryGetValue(transportId, out CallControlSession session))
            {
                throw new NoCallControlSessionException();
            }

            return session;
        }
    }
}
