using System;
using System.Runtime.InteropServices;

namespace Fenlario.DeviceConnector.CallControl.Native
{
    [StructLayout(LayoutKind.Sequential)]
    internal struct PropertyKey
    {
        public Guid FormatId;
        public int PropertyId;

        public PropertyKey(string formatId, int propertyId)
        {
            FormatId = new Guid(formatId);
            PropertyId = propertyId;
        }
    }
}
