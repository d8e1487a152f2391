/*
 * Sends connector events such as call-lock responses, HID feature responses and softphone focus
 * updates.
 */
using System.Threading.Tasks;
using Fenlario.NET.Sdk.DeviceConnector.Protocol.Events;

namespace Fenlario.DeviceConnector
{
    public interface IEventPublisher
    {
        Task Publish(EventBase connectorEvent);
    }
}
