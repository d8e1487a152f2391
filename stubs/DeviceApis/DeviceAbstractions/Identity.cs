// Stand-in for the device identities of GNAudio.DeviceApis.DeviceAbstractions: instance id, serial number, product id.
using System;

namespace GNAudio.DeviceApis.DeviceAbstractions
{
    public class DeviceInstanceId
    {
        public DeviceInstanceId(string value)
        {
            Value = value ?? throw new ArgumentNullException(nameof(value));
        }

        public string Value { get; }

        public override string ToString() => Value;
    }

    public sealed class SerialNumber
    {
        private SerialNumber(string value)
        {
            Value = value;
        }

        public string Value { get; }

        /// <summary>A serial number as a device reports it, without the padding around it.</summary>
        public static SerialNumber Parse(string value)
        {
            var trimmed = value?.Trim(' ', '\0');
            if (string.IsNullOrEmpty(trimmed))
            {
                throw new FormatException($"'{value}' is not a serial number.");
            }
            return new SerialNumber(trimmed);
        }

        public override string ToString() => Value;
    }

    public sealed class ProductId
    {
        public ProductId(int id)
        {
            Id = id;
        }

        public int Id { get; }

        public override string ToString() => Id.ToString("X4");
    }
}
