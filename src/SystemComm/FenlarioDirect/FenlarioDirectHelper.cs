/*
 * Reports whether the Fenlario Direct key exists under HKEY_LOCAL_MACHINE. It opens and closes the
 * key without reading any values.
 */
using System;
using Microsoft.Win32;

namespace Fenlario.DeviceConnector.SystemComm.FenlarioDirect
{
    public class FenlarioDirectHelper : IFenlarioDirectHelper
    {
        private readonly string FENLARIO_DIRECT_REGISTRY_KEY_64_BIT = @"Software\WOW6432Node\Fenlario\Direct";
        private readonly string FENLARIO_DIRECT_REGISTRY_KEY = @"Software\Fenlario\Direct";

        private static bool DoesRegistryKeyExistLocalMachine(string registryKey)
        {
            var registryResult = Registry.LocalMachine.OpenSubKey(registryKey);

            if (registryResult != null)
            {
                registryResult.Close();
                return true;
            }

            return false;
        }

        public bool IsFenlarioDirectInstalled()
        {
            // A 32-bit process on 64-bit Windows is redirected to WOW6432Node automatically, so
            // this branch reads that same 32-bit view explicitly.
            if (Environment.Is64BitProcess)
            {
                return DoesRegistryKeyExistLocalMachine(FENLARIO_DIRECT_REGISTRY_KEY_64_BIT);
            }

            return DoesRegistryKeyExistLocalMachine(FENLARIO_DIRECT_REGISTRY_KEY);
        }
    }
}
