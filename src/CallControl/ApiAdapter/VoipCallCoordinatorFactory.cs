/*
 * Builds an ICallCoordinator by wrapping the system's default VoipCallCoordinator; each Create
 * call returns a new adapter.
 */
using Windows.ApplicationModel.Calls;

namespace Fenlario.DeviceConnector.CallControl.ApiAdapter
{
    internal class VoipCallCoordinatorFactory
        : ICallCoordinatorFactory
    {
        public ICallCoordinator Create()
        {
            var defaultCoordinator = VoipCallCoordinator.GetDefault();

            return new VoipCallCoordinatorAdapter(defaultCoordinator);
        }
    }
}
