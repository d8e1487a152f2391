// Stand-in for the HID usages of GNAudio.DeviceApis.UsbDeviceInformation: a usage page and a usage on it.
namespace GNAudio.DeviceApis.UsbDeviceInformation
{
    public readonly struct UsagePage
    {
        public static UsagePage Telephony { get; } = new UsagePage(0x0B);
        public static UsagePage Consumer { get; } = new UsagePage(0x0C);

        /// <summary>The vendor-defined page that carries GNP packets.</summary>
        public static UsagePage GnProtocol { get; } = new UsagePage(0xFF00);

        public UsagePage(int id)
        {
            Id = id;
        }

        public int Id { get; }

        public static bool operator ==(UsagePage a, UsagePage b) => a.Id == b.Id;
        public static bool operator !=(UsagePage a, UsagePage b) => a.Id != b.Id;
        public override bool Equals(object obj) => obj is UsagePage other && other.Id == Id;
        public override int GetHashCode() => Id;
        public override string ToString() => $"0x{Id:x4}";
    }

    public readonly struct Usage
    {
        public static class GnProtocol
        {
            public static Usage GnData { get; } = new Usage(UsagePage.GnProtocol, 0x01);
        }

        public Usage(UsagePage usagePage, int id)
        {
            UsagePage = usagePage;
            Id = id;
        }

        public UsagePage UsagePage { get; }
        public int Id { get; }

        public static Usage Get(int usagePage, int usage) => new Usage(new UsagePage(usagePage), usage);

        public static bool operator ==(Usage a, Usage b) => a.UsagePage == b.UsagePage && a.Id == b.Id;
        public static bool operator !=(Usage a, Usage b) => !(a == b);
        public override bool Equals(object obj) => obj is Usage other && other == this;
        public override int GetHashCode() => UsagePage.Id << 16 | Id;
        public override string ToString() => $"{UsagePage}:0x{Id:x4}";
    }
}
