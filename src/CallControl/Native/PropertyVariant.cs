using System;
using System.Runtime.InteropServices;

namespace Fenlario.DeviceConnector.CallControl.Native
{
    /// <summary>
    /// PROPVARIANT: the type tag, three reserved words and a union of which only the pointer forms are read.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct PropertyVariant
    {
        private const ushort VtLpwstr = 31;
        private const ushort VtClsid = 72;

        private ushort valueType;
        private ushort reserved1;
        private ushort reserved2;
        private ushort reserved3;
        private IntPtr pointerValue;
        private IntPtr unionRest;

        public string ReadAsString()
        {
            return valueType == VtLpwstr ? Marshal.PtrToStringUni(pointerValue) : null;
        }

        public Guid? ReadAsGuid()
        {
            return valueType == VtClsid ? Marshal.PtrToStructure<Guid>(pointerValue) : (Guid?)null;
        }

        public void Clear()
        {
            PropVariantClear(ref this);
        }

        [DllImport("ole32.dll")]
        private static extern int PropVariantClear(ref PropertyVariant value);
    }
}
