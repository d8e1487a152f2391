/*
 * Publishes events to the SDK by writing each one to the SDK channel's port.
 */
using System.Threading.Tasks;
using Fenlario.NET.Sdk.DeviceConnector.Protocol.Actions;
using Fenlario.NET.Sdk.DeviceConnector.Protocol.Events;
using Fenlario.NET.Sdk.DeviceConnector.Protocol.Port;

namespace Fenlario.DeviceConnector
{
    internal class EventPublisher : IEventPublisher
    {
        private readonly IStreamProtocolPort<ActionBase, EventBase> port;

        public EventPublisher(IStreamProtocolPort<ActionBase, EventBase> port)
        {
            this.port = port;
        }

        public Task Publish(EventBase connectorEvent) => port.Write(connectorEvent);
    }
}
