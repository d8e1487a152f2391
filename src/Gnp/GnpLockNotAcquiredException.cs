/*
 * Recoverable flow error signalling that the GNP lock could not be taken.
 */
namespace Fenlario.DeviceConnector.Gnp
{
    class GnpLockNotAcquiredException : RecoverableFlowErrorException
    {
        public GnpLockNotAcquiredException(string message) : base(message)
        {
        }
    }
}
