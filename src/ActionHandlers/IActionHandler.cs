/*
 * Contract for handlers tried on SDK actions; the handlers here return false when an action type
 * is not theirs.
 */
using System.Threading.Tasks;
using Fenlario.NET.Sdk.DeviceConnector.Protocol.Actions;

namespace Fenlario.DeviceConnector.ActionHandlers
{
    internal interface IActionHandler
    {
        Task<bool> HandleAsync(ActionBase action);
    }
}
