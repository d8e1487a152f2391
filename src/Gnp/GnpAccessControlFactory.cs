/*
 * Chooses the access-control policy from configuration and the assembly's embedded resources. When
 * private GNP is enabled, or no embedded allow list is found, every packet is permitted. Otherwise
 * the embedded JSON allow list is parsed and enforced.
 */
using System;
using System.IO;
using System.Reflection;
using System.Linq;

namespace Fenlario.DeviceConnector.Gnp
{
    class GnpAccessControlFactory : IGnpAccessControlFactory
    {
        private DeviceConnectorConfiguration config;

        public GnpAccessControlFactory(DeviceConnectorConfiguration config)
        {
            this.config = config;
        }

        public IGnpAccessControl Create()
        {
            if (config.EnablePrivateGnp)
            {
                return new FullGnpAccessControl();
            }

            const string ALLOW_LIST_FILE = "gnp-allow-list.json";
            // Manifest resource names carry a namespace prefix, so the file is matched by suffix
            // and the first match wins.
            var resource = Assembly.GetExecutingAssembly().GetManifestResourceNames()
                .FirstOrDefault(r => r.EndsWith(ALLOW_LIST_FILE));

            if (resource == null)
            {
                return new FullGnpAccessControl();
            }

            var allowList = ReadAllowListFrom(resource);
            return new GnpAllowListAccessControl(allowList);
        }

        private static AllowList ReadAllowListFrom(String resourceName)
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
            using (StreamReader reader = new StreamReader(stream))
            {
                // A malformed allow list throws here and so fails Create.
                return AllowList.Parse(reader.ReadToEnd());
            }
        }
    }
}
