/*
 * Tests whether a registry subkey exists by opening it read-only, which yields null when it is
 * absent, and then closing it at once.
 */
using Microsoft.Win32;

namespace Fenlario.DeviceConnector.SoftphoneIntegration
{
    internal static class RegistryKeyExtensions
    {
        public static bool HasSubKey(this RegistryKey key, string subKeyName)
        {
            using (RegistryKey subkeyRegistry = key.OpenSubKey(subKeyName))
            {
                return subkeyRegistry != null;
            }
        }
    }
}
