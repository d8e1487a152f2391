/*
 * Carries one protocol event, unchanged, from a system monitor to its subscribers.
 */
using Fenlario.NET.Sdk.DeviceConnector.Protocol.Events;
using System;

namespace Fenlario.DeviceConnector.Domain
{
    class SystemEventArgs : EventArgs
    {
        public EventBase SystemEvent { get; }

        public SystemEventArgs(EventBase systemEvent) => SystemEvent = systemEvent;
    }
}
