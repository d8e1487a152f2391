/*
 * Keeps a thread-safe set of enabled feature names; a name counts as enabled once Enable stores
 * it, and nothing here removes it.
 */
using System.Collections.Concurrent;

namespace Fenlario.DeviceConnector
{
    internal class FeatureSwitchBoard : IFeatureSwitchBoard
    {
        private readonly ConcurrentDictionary<string, bool> enabledFeatures = new ConcurrentDictionary<string, bool>();

        public bool IsEnabled(string featureName)
        {
            return enabledFeatures.ContainsKey(featureName);
        }

        public void Enable(string featureName)
        {
            // Repeated calls simply overwrite the key; a null name throws ArgumentNullException
            // from the dictionary.
            enabledFeatures[featureName] = true;
        }
    }
}
