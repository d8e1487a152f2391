// Stand-in for GNAudio.DeviceApis.GnProtocol's link to one device (IGnProtocol) and its options.
using System;
using System.Threading.Tasks;

namespace GNAudio.DeviceApis.GnProtocol
{
    public interface IGnProtocol : IDisposable
    {
        event EventHandler<GnProtocolPacketInputEventArgs> GnProtocolEventPacketReceived;

        event EventHandler<GnProtocolPacketInputEventArgs> GnProtocolReplyPacketReceived;

        Task SendGnProtocolPacketAsync(GnpPacket packet);

        /// <summary>Sends the packet and returns the device's Reply or NACK with the same packet id.</summary>
        Task<GnpPacket> SendGnProtocolPacketAndWaitForResponseAsync(GnpPacket packet);
    }

    public sealed class GnpMutexOptions
    {
        /// <summary>The simulated link shares no device with other programs, so it takes no mutex either way.</summary>
        public bool AutoMutex { get; set; } = true;
    }
}
