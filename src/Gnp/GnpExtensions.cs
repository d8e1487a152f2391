/*
 * Adds identity reads to a GNP connection. Each sends a read packet for an IDENT subcommand to the
 * given address and awaits the device's response.
 */
using System.Buffers.Binary;
using GNAudio.DeviceApis.DeviceAbstractions;
using GNAudio.DeviceApis.GnProtocol;
using GNAudio.DeviceApis.GnProtocol.DataTypes;
using System.Threading.Tasks;

namespace Fenlario.DeviceConnector.Gnp
{
    internal static class GnpExtensions
    {
        public static async Task<SerialNumber> ReadSerialNumber(this IGnProtocol gnp, Address address)
        {
            var response =
                await gnp.SendGnProtocolPacketAndWaitForResponseAsync(GnpPacket.CreateReadPacket(IDENTSubcommand.ID, address));
            // The response payload is decoded as ASCII text before it is parsed as a serial
            // number.
            return SerialNumber.Parse(AsciiString.From(response.Data).Value);
        }

        public static async Task<ProductId> ReadProductIdAsync(this IGnProtocol gnp, Address address)
        {
            var productIdResponse = await gnp.SendGnProtocolPacketAndWaitForResponseAsync(GnpPacket.CreateReadPacket(IDENTSubcommand.PID, address));
            // The first two payload bytes are little-endian, so 0x34 0x12 gives 0x1234 (4660). A
            // payload shorter than two bytes throws.
            short id = BinaryPrimitives.ReadInt16LittleEndian(productIdResponse.Data.GetBytes());
            return new ProductId(id);
        }
    }
}
