/*
 * Wraps a device's COM property store, keeping both the raw interface pointer and its wrapper;
 * Dispose releases the pointer. Every read goes through ReadProperty, which passes the
 * PropertyVariant to a converter and then clears it. Because of that, converters must copy out
 * whatever they need before returning.
 */
using System;
using System.Runtime.InteropServices;

using Fenlario.DeviceConnector.CallControl.Native;

namespace Fenlario.DeviceConnector.CallControl.CallControlDevices
{
    internal sealed class PropertyStore
        : IDisposable
    {
        /// <summary>
        /// These keys identify the device container id and friendly name; a property store looks
        /// values up by key GUID plus property id.
        /// </summary>
        static readonly PropertyKey DeviceContainerIdPropertyKey = new PropertyKey("8C7ED206-3F8A-4827-B3AB-AE9E1FAEFC6C", 2);
        static readonly PropertyKey DeviceFriendlyNamePropertyKey = new PropertyKey("A45C254E-DF1C-4EFD-8020-67D146A850E0", 14);

        private readonly IntPtr ptr;
        private readonly IPropertyStore propertyStore;

        public PropertyStore(IntPtr ptr, IPropertyStore propertyStore)
        {
            this.ptr = ptr;
            this.propertyStore = propertyStore;
        }

        public static PropertyStore ForDevice(IMMDevice device)
        {
            // Mode 0 opens the store for reading only.
            device.OpenPropertyStore(0, out var instance);
            var propertyStore = (IPropertyStore)Marshal.GetObjectForIUnknown(instance);

            return new PropertyStore(instance, propertyStore);
        }

        public void Dispose() => Marshal.Release(ptr);

        public string GetFriendlyName()
        {
            // A missing string value yields an empty name instead of null.
            return ReadProperty(DeviceFriendlyNamePropertyKey, p => p.ReadAsString() ?? "");
        }

        public Guid GetContainerId()
        {
            return ReadProperty(DeviceContainerIdPropertyKey, ReadGuid);
        }

        public T ReadProperty<T>(PropertyKey key, Func<PropertyVariant, T> convert)
        {
            propertyStore.GetValue(ref key, out var value);
            var result = convert(value);
            value.Clear();

            return result;
        }

        /// <summary>
        /// A GUID-typed value is used directly; otherwise the value's string form is parsed, so a
        /// container id stored as text still yields a Guid. Guid.Parse throws if the value is
        /// neither.
        /// </summary>
        private static Guid ReadGuid(PropertyVariant value)
        {
            var asGuid = value.ReadAsGuid();

            return asGuid != null
                ? (Guid)asGuid
                : Guid.Parse(value.ReadAsString());
        }
    }
}
