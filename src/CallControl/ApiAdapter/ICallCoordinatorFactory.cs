/*
 * Builds a new ICallCoordinator; CallControlHandler asks for one each time it creates a session.
 */
namespace Fenlario.DeviceConnector.CallControl.ApiAdapter
{
    internal interface ICallCoordinatorFactory
    {
        ICallCoordinator Create();
    }
}
