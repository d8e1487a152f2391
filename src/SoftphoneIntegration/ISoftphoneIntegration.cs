/*
 * Connects or disconnects a softphone client given its id, name and version, and exposes
 * connection state, focus and a focus-change callback.
 */
using System;

namespace Fenlario.DeviceConnector.SoftphoneIntegration
{
    internal interface ISoftphoneIntegration
    {
        bool Connected { get; }
        Action<bool> InFocusChanged { get; set; }
        bool IsInFocus { get; set; }
        bool ConnectClient(Guid id, string clientName, Version clientVersion);
        void DisconnectClient();
    }
}
