/*
 * Registers softphone details from an ActionSetSoftphoneInfo and exposes the softphone's name.
 */
using Fenlario.NET.Sdk.DeviceConnector.Protocol.Actions;

namespace Fenlario.DeviceConnector.SoftphoneIntegration
{
    internal interface ISoftphoneRegistry
    {
        string SoftphoneName { get; }
        void Register(ActionSetSoftphoneInfo softphoneInfo);
    }
}
