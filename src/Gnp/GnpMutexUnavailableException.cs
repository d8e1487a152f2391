/*
 * Declares a FatalException subtype that carries only a message.
 */
namespace Fenlario.DeviceConnector.Gnp
{
    class GnpMutexUnavailableException : FatalException
    {
        public GnpMutexUnavailableException(string message) : base(message)
        {
        }
    }
}
