// Stand-in for GNAudio.DeviceApis.GnProtocol's packet: its own plain byte layout, a 10-byte header
//   [0] destination  [1] source  [2] packet id  [3] type  [4..5] command id  [6..7] subcommand id
//   [8..9] data length (16-bit numbers little-endian)
// then the data. Addresses are never 0, so a zero byte where a packet would start is padding.
using System;
using System.Threading;

namespace GNAudio.DeviceApis.GnProtocol
{
    public enum PacketType : byte
    {
        Read = 1,
        Write = 2,
        Reply = 3,
        Event = 4,
        NACK = 5
    }

    public enum Address : byte
    {
        PC = 0x01,
        HS1 = 0x10
    }

    public sealed class Command
    {
        public Command(int id)
        {
            Id = id;
        }

        public int Id { get; }

        public override string ToString() => $"0x{Id:X4}";
    }

    public sealed class Subcommand
    {
        public Subcommand(Command command, int id)
        {
            Command = command;
            Id = id;
        }

        public Command Command { get; }

        public int Id { get; }

        public override string ToString() => $"{Command}/0x{Id:X4}";
    }

    public static class IDENTSubcommand
    {
        public static readonly Command IDENT = new Command(0x0001);
        public static readonly Subcommand ID = new Subcommand(IDENT, 0x0001);
        public static readonly Subcommand PID = new Subcommand(IDENT, 0x0002);
    }

    public static class NACKSubcommand
    {
        public static readonly Command NACK = new Command(0x00FF);
        public static readonly Subcommand ACCESS_DENIED = new Subcommand(NACK, 0x0001);
    }

    public sealed class PacketData
    {
        private readonly byte[] bytes;

        internal PacketData(byte[] bytes)
        {
            this.bytes = bytes ?? new byte[0];
        }

        public byte[] GetBytes() => (byte[])bytes.Clone();
    }

    public sealed class GnpPacket
    {
        internal const int HeaderSize = 10;
        private static int lastPacketId;

        public GnpPacket(Address destination, Address source, byte packetId, PacketType type, Subcommand subcommand, byte[] data = null)
        {
            Destination = destination;
            Source = source;
            PacketId = packetId;
            Type = type;
            Subcommand = subcommand;
            Data = new PacketData(data);
        }

        public Address Destination { get; }

        public Address Source { get; }

        public byte PacketId { get; }

        public PacketType Type { get; }

        public Subcommand Subcommand { get; }

        public PacketData Data { get; }

        public static GnpPacket CreateReadPacket(Subcommand subcommand, Address address) =>
            new GnpPacket(address, Address.PC, (byte)Interlocked.Increment(ref lastPacketId), PacketType.Read, subcommand);

        /// <summary>Reads the header of a packet; the data is left empty.</summary>
        public static GnpPacket ReadHeader(byte[] bytes) => Read(bytes, false);

        /// <summary>Reads a whole packet; bytes after its data are ignored.</summary>
        public static GnpPacket Read(byte[] bytes) => Read(bytes, true);

        internal static int LengthOf(byte[] bytes, int offset) => HeaderSize + (bytes[offset + 8] | bytes[offset + 9] << 8);

        private static GnpPacket Read(byte[] bytes, bool withData)
        {
            if (bytes.Length < HeaderSize || (withData && bytes.Length < LengthOf(bytes, 0)))
            {
                throw new ArgumentException("Not a whole GNP packet: " + Stubs.SimulatedMachine.Hex(bytes));
            }

            var data = new byte[withData ? LengthOf(bytes, 0) - HeaderSize : 0];
            Array.Copy(bytes, HeaderSize, data, 0, data.Length);
            var command = new Command(bytes[4] | bytes[5] << 8);
            return new GnpPacket((Address)bytes[0], (Address)bytes[1], bytes[2], (PacketType)bytes[3], new Subcommand(command, bytes[6] | bytes[7] << 8), data);
        }

        public byte[] GetBytes()
        {
            var data = Data.GetBytes();
            var bytes = new byte[HeaderSize + data.Length];
            bytes[0] = (byte)Destination;
            bytes[1] = (byte)Source;
            bytes[2] = PacketId;
            bytes[3] = (byte)Type;
            bytes[4] = (byte)Subcommand.Command.Id;
            bytes[5] = (byte)(Subcommand.Command.Id >> 8);
            bytes[6] = (byte)Subcommand.Id;
            bytes[7] = (byte)(Subcommand.Id >> 8);
            bytes[8] = (byte)data.Length;
            bytes[9] = (byte)(data.Length >> 8);
            Array.Copy(data, 0, bytes, HeaderSize, data.Length);
            return bytes;
        }

        public override string ToString() => $"{Type} {Subcommand} {Source}->{Destination} #{PacketId}";
    }
}
