/*
 * Wraps a device id string with value equality that ignores case under the invariant culture, so
 * it can key dictionaries; for example, "ABC" and "abc" compare equal and hash alike.
 */
using System;

namespace Fenlario.DeviceConnector.Devices
{
    public class TransportId : IEquatable<TransportId>
    {
        public TransportId(string value)
        {
            Value = value;
        }

        public string Value { get; }

        public override string ToString()
        {
            return Value;
        }

        public override bool Equals(object obj)
        {
            // Objects that are not TransportId become null here and so compare unequal.
            return Equals(obj as TransportId);
        }

        public bool Equals(TransportId other)
        {
            return StringComparer.InvariantCultureIgnoreCase.Equals(other?.Value, Value);
        }

        public override int GetHashCode()
        {
            return StringComparer.InvariantCultureIgnoreCase.GetHashCode(Value);
        }
    }
}
