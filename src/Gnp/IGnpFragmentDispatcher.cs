/*
 * Takes one fragment of GNP packet bytes for a USB transport, synchronously.
 */
using Fenlario.DeviceConnector.Devices;

namespace Fenlario.DeviceConnector.Gnp
{
    interface IGnpFragmentDispatcher
    {
        void SendPacketFragment(UsbTransportId transportId, byte[] data);
    }
}
