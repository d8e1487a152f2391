/*
 * Connects this process as a softphone client to shared softphone state, publishes its name,
 * version and readiness there, and relays focus changes to a callback. ConnectClient validates its
 * arguments, lazily creates the shared-state manager, registers the id and subscribes to updates.
 * DisconnectClient undoes those steps and drops the manager. A per-client marker subkey exists
 * under the current user's registry hive while the client is connected, and focus reads return
 * false whenever it is not connected.
 */
using System;
using Fenlario.DeviceConnector.Logging;
using Microsoft.Win32;
using SharedSoftphoneInfo;

namespace Fenlario.DeviceConnector.SoftphoneIntegration
{
    internal class SoftphoneIntegration : ISoftphoneIntegration
    {
        /// <summary>
        /// Id of the connected client. It is Guid.Empty while disconnected, and it names the
        /// registry marker subkey.
        /// </summary>
        private Guid myId = Guid.Empty;
        private SharedSoftphoneInfoManager sharedSoftphoneInfo = null;
        private bool connected = false;
        private readonly ILogReporter logReporter;
        /// <summary>
        /// Last focus value read at connect or passed to InFocusChanged, used so that only changes
        /// are reported.
        /// </summary>
        private bool lastIsInFocusState = false;

        public SoftphoneIntegration(ILogReporter logReporter)
        {
            this.logReporter = logReporter;
        }

        public bool Connected { get; private set; } = false;

        public Action<bool> InFocusChanged { get; set; } = null;

        public bool IsInFocus
        {
            get
            {
                if (connected == true)
                {
                    try
                    {
                        if (sharedSoftphoneInfo != null)
                        {
                            return sharedSoftphoneInfo.IsInFocus;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Errors from the shared state are logged and treated as not in focus.
                        logReporter.Error(ex);
                    }
                }

                return false;
            }
            // Writes go through whenever a manager exists, even if registration was refused.
            set
            {
                try
                {
                    if (sharedSoftphoneInfo != null)
                    {
                        sharedSoftphoneInfo.IsInFocus = value;
                    }
                }
                catch (Exception ex)
                {
                    logReporter.Error(ex);
                }
            }
        }

        public bool ConnectClient(Guid id, string clientName, Version clientVersion)
        {
            if (id.Equals(Guid.Empty) == true)
            {
                throw new ArgumentException("Invalid GUID", "id");
            }
            if (string.IsNullOrEmpty(clientName) == true)
            {
                throw new ArgumentException("Client name must be specified", "clientName");
            }
            if (clientVersion == null)
            {
                throw new ArgumentNullException("clientVersion", "Client version cannot be null");
            }
            if (connected == true)
            {
                throw new InvalidOperationException("Client is already connected");
            }

            if (sharedSoftphoneInfo == null)
            {
                try
                {
                    // A construction failure leaves the manager null, so a later call can try
                    // again, and is reported as false.
                    sharedSoftphoneInfo = new SharedSoftphoneInfoManager();
                }
                catch (Exception)
                {
                    sharedSoftphoneInfo = null;

                    return false;
                }
            }
            // If registration is refused, the manager is kept and reused by the next
            // ConnectClient.
            connected = sharedSoftphoneInfo.RegisterClient(id);
            if (connected == true)
            {
                sharedSoftphoneInfo.SharedInfoUpdated += OnSharedInfoUpdated;
                myId = id;

                sharedSoftphoneInfo.SoftphoneName = clientName;
                sharedSoftphoneInfo.SoftphoneVersion = clientVersion;
                sharedSoftphoneInfo.IsSoftphoneConnected = true;
                sharedSoftphoneInfo.IsSoftphoneReady = true;

                // Seeding with the current value stops the first update from reporting a focus
                // state that has not changed.
                lastIsInFocusState = sharedSoftphoneInfo.IsInFocus;

                Registry.CurrentUser.CreateSubKey(RegistrySubKeyName)?.Dispose();
            }

            Connected = connected;
            return connected;
        }

        /// <summary>
        /// Format "B" wraps the GUID in braces, e.g. {12345678-90ab-cdef-1234-567890abcdef}.
        /// </summary>
        private string RegistrySubKeyName => $@"Software\Fenlario\SDK\FenlarioHidTelephonySdkClients\{myId.ToString("B")}";

        public void DisconnectClient()
        {
            try
            {
                // This runs before myId is cleared, because the subkey name is built from myId.
                if (Registry.CurrentUser.HasSubKey(RegistrySubKeyName))
                {
                    Registry.CurrentUser.DeleteSubKey(RegistrySubKeyName);
                }
            }
            catch (Exception ex)
            {
                logReporter.Error(ex);
            }

            connected = false;
            myId = Guid.Empty;

            if (sharedSoftphoneInfo != null)
            {
                try
                {
                    sharedSoftphoneInfo.IsSoftphoneConnected = false;
                    // Unsubscribing first means OnSharedInfoUpdated is no longer called once the
                    // manager is released.
                    sharedSoftphoneInfo.SharedInfoUpdated -= OnSharedInfoUpdated;
                    sharedSoftphoneInfo.UnregisterClient();
                    sharedSoftphoneInfo.Dispose();
                }
                catch (Exception ex)
                {
                    logReporter.Error(ex);
                }
                finally
                {
                    // Cleared even when cleanup threw, so the next ConnectClient creates a fresh
                    // manager.
                    sharedSoftphoneInfo = null;
                    Connected = false;
                }
            }
        }

        private void OnSharedInfoUpdated(object sender, EventArgs eventArgs)
        {
            // Example: last is false and shared focus is now true, so last becomes true and
            // InFocusChanged(true) is invoked. A further update that is still true invokes
            // nothing.
            if (lastIsInFocusState != sharedSoftphoneInfo?.IsInFocus)
            {
                var isInFocus = sharedSoftphoneInfo?.IsInFocus ?? false;
                lastIsInFocusState = isInFocus;

                InFocusChanged?.Invoke(isInFocus);
            }
        }
    }
}
