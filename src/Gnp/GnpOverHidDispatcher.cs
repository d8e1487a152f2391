/*
 * Rebuilds GNP packets from fragments that arrive for each USB transport and sends each finished
 * packet to its device through IGnpDispatcher. A transport's first fragment creates an
 * SdkPacketStream, which is kept and reused. Its PacketReceived handler sends each packet on a
 * thread-pool task, so adding fragments never waits for the device write. A DeviceRemovedException
 * during a send is ignored; any other failure is logged with the transport id.
 */
using GNAudio.DeviceApis.DeviceAbstractions;
using GNAudio.DeviceApis.GnProtocol;
using Fenlario.DeviceConnector.Devices;
using Fenlario.DeviceConnector.Logging;
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace Fenlario.DeviceConnector.Gnp
{
    class GnpOverHidDispatcher : IGnpFragmentDispatcher
    {
        IGnpDispatcher gnpDispatcher;
        ILogReporter logReporter;
        /// <summary>
        /// Entries are never removed here, so one started stream stays alive for each transport id
        /// seen.
        /// </summary>
        private readonly ConcurrentDictionary<UsbTransportId, SdkPacketStream> sdkPacketStreams;

        public GnpOverHidDispatcher(IGnpDispatcher gnpDispatcher, ILogReporter logReporter)
        {
            this.gnpDispatcher = gnpDispatcher;
            this.logReporter = logReporter;
            this.sdkPacketStreams = new ConcurrentDictionary<UsbTransportId, SdkPacketStream>();
        }

        public void SendPacketFragment(UsbTransportId transportId, byte[] data)
        {
            // All fragments of one transport go to the same stream, which keeps partial data
            // between calls.
            var packetStream = sdkPacketStreams.GetOrAdd(transportId, AddPacketStream);
            packetStream.AddFragment(data);
        }

        private SdkPacketStream AddPacketStream(UsbTransportId instanceId)
        {
            var sdkPacketStream = new SdkPacketStream(instanceId);
            
            // The send task is not awaited, so SendPacket must handle its own errors; nothing
            // reaches the stream's event raiser.
            sdkPacketStream.PacketReceived += (o, e) => Task.Run(() => SendPacket(instanceId, e.Packet));
            
            sdkPacketStream.Start();

            return sdkPacketStream;
        }

        private async Task SendPacket(UsbTransportId instanceId, GnpPacket packet)
        {
            try
            {
                await gnpDispatcher.SendGnpPacket(instanceId, packet.GetBytes());
            }
            catch (DeviceRemovedException)
            {
                // An expected possibility, no need for concern
                // The devices are removed if we receive something on their pipe after the pipe has died
            }
            catch (Exception e)
            {
                await logReporter.Error(e, $"Failed to send GNP packet to device {instanceId}");
            }
        }
    }
}
