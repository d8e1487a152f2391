/*
 * Operations on one call identified by DeviceCallId; ICallContext.SetState takes an ICall as the
 * new state.
 */
using System.Threading.Tasks;
using Fenlario.DeviceConnector.CallControl.ApiAdapter;

namespace Fenlario.DeviceConnector.CallControl
{
    internal interface ICall
    {
        DeviceCallId CallId { get; }
        void End();
        Task AcceptIncomingCall();
        void RejectIncomingCall();
        void Hold();
        void Resume();
    }
}
