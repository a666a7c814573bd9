/*
 * Keeps a single process-wide map from a server IP string to that server's feature configuration,
 * reached through Instance(). Entries are added, removed and looked up by IP, and a lookup with a
 * null or unknown IP returns null.
 */
using System.Collections.Generic;

namespace Management.ClientCommon
{
    public class ServerFeaturesConfiguration
    {
        /// <summary>
        /// Created eagerly during type initialization, so Instance always returns the same object.
        /// </summary>
        static readonly ServerFeaturesConfiguration instance = new ServerFeaturesConfiguration();

        private readonly IDictionary<string, FeaturesConfiguration> config;

        private ServerFeaturesConfiguration()
        {
            config = new Dictionary<string, FeaturesConfiguration>();
        }

        public static ServerFeaturesConfiguration Instance()
        {
            return instance;
        }

        public void AddConfiguration(string serverIP, FeaturesConfiguration featuresConfiguration)
        {
            // Dictionary.Add throws ArgumentException for an IP that is already present, so an
            // entry must be removed before it can be replaced.
            config.Add(serverIP, featuresConfiguration);
        }

        /// <summary>
        /// remove configuration, in case it is not valid any more
        /// </summary>
        public void RemoveConfiguration(string serverIP)
        {
            // Removing an IP that is absent does nothing.
            config.Remove(serverIP);
        }

        /// <summary>
        /// will return null if the configuration doesnt is not aval (ServerFeaturesConfiguration)
        /// </summary>
        public FeaturesConfiguration GetConfiguration(string serverIP)
        {
            FeaturesConfiguration featuresConfiguration;
            if (serverIP == null || !config.TryGetValue(serverIP, out featuresConfiguration))
            {
                return null;
            }
            return featuresConfiguration;
        }
    }

    public class FeaturesConfiguration
    {
        
    }

}
