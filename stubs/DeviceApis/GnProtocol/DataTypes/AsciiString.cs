// Stand-in for GNAudio.DeviceApis.GnProtocol.DataTypes.AsciiString: packet data read as ASCII text.
using System.Text;

namespace GNAudio.DeviceApis.GnProtocol.DataTypes
{
    public sealed class AsciiString
    {
        private AsciiString(string value)
        {
            Value = value;
        }

        public string Value { get; }

        public static AsciiString From(PacketData data) => new AsciiString(Encoding.ASCII.GetString(data.GetBytes()).TrimEnd('\0'));
    }
}
