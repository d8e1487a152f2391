// Stand-in for GNAudio.DeviceApis.GnProtocol's packet framing: PacketStream gathers byte fragments of
// any size and raises each whole packet; RawPacketDataReader frames them by the header's data length
// (see GnpPacket.cs). A zero byte where a packet would start is report padding and is dropped.
using System;
using System.Collections.Generic;

namespace GNAudio.DeviceApis.GnProtocol
{
    public sealed class GnProtocolPacketInputEventArgs : EventArgs
    {
        public GnProtocolPacketInputEventArgs(GnpPacket packet)
        {
            Packet = packet;
        }

        public GnpPacket Packet { get; }
    }

    public sealed class RawPacketDataReader
    {
        public static RawPacketDataReader Instance { get; } = new RawPacketDataReader();

        /// <summary>Takes the whole packets off the front of <paramref name="buffer"/>, leaving the start of the next one.</summary>
        internal List<GnpPacket> ReadPackets(List<byte> buffer)
        {
            var packets = new List<GnpPacket>();
            while (true)
            {
                var padding = buffer.FindIndex(b => b != 0);
                buffer.RemoveRange(0, padding < 0 ? buffer.Count : padding);
                if (buffer.Count < GnpPacket.HeaderSize) return packets;

                var bytes = buffer.ToArray();
                var length = GnpPacket.LengthOf(bytes, 0);
                if (bytes.Length < length) return packets;

                packets.Add(GnpPacket.Read(bytes));
                buffer.RemoveRange(0, length);
            }
        }
    }

    public class PacketStream
    {
        private readonly RawPacketDataReader reader;
        private readonly List<byte> buffer = new List<byte>();

        public event EventHandler<GnProtocolPacketInputEventArgs> PacketReceived;

        public PacketStream(RawPacketDataReader reader)
        {
            this.reader = reader;
        }

        public virtual void Start()
        {
        }

        public virtual void Stop()
        {
        }

        protected void OnDataReceived(byte[] data)
        {
            List<GnpPacket> packets;
            lock (buffer)
            {
                buffer.AddRange(data);
                packets = reader.ReadPackets(buffer);
            }

            foreach (var packet in packets)
            {
                PacketReceived?.Invoke(this, new GnProtocolPacketInputEventArgs(packet));
            }
        }
    }
}
