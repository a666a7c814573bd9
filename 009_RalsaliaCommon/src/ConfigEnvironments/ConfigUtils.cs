/*
 * Converts configuration between string dictionaries and the serialized entry arrays. It also
 * checks whether an array holds an expected set of name/value pairs, and adds or removes a group
 * of pairs in a dictionary. MatchesConfigurationSet builds on ToConfigEntryMap; the other methods
 * stand alone.
 */
namespace Ralsalia.Common.ConfigEnvironments
{
    using System.Collections.Generic;
    using System.Linq;

    using Ralsalia.Common.SerializedObjects;

    public static class ConfigUtils
    {
        public static ServerConfigurationEntry[] ToConfigEntryArray(IDictionary<string, string> config)
        {
            // The array is sized from config.Count and filled in the dictionary's enumeration
            // order.
            var converted = new ServerConfigurationEntry[config.Count];
            var i = 0;
            foreach (var keyValue in config)
            {
                converted[i++] = new ServerConfigurationEntry { Name = keyValue.Key, Value = keyValue.Value };
            }

            return converted;
        }

        public static ConfigurationType[] ToConfigTypeArray(IDictionary<string, string> config)
        {
            IList<ConfigurationType> converted = new List<ConfigurationType>();
            foreach (var keyValue in config)
            {
                converted.Add(new ConfigurationType { Name = keyValue.Key, Value = keyValue.Value });
            }

            return converted.ToArray();
        }

        public static IDictionary<string, string> ToConfigEntryMap(ConfigurationType[] config)
        {
            IDictionary<string, string> converted = new Dictionary<string, string>();

            foreach (var entry in config)
            {
                // Indexer assignment instead of Add means a repeated Name keeps its last value
                // rather than throwing.
                converted[entry.Name] = entry.Value;
            }

            return converted;
        }

        public static bool MatchesConfigurationSet(ConfigurationType[] config, IDictionary<string, string> expectedConfig)
        {
            // A null or empty array never matches, even when expectedConfig is empty.
            if (config == null || config.Length == 0)
            {
                return false;
            }

            var configMap = ToConfigEntryMap(config);

            // This is a subset check: every expected pair must be present with an equal value, and
            // extra entries in config are ignored. {a=1,b=2} matches {a=1} but not {a=2}.
            foreach (var keyValue in expectedConfig)
            {
                if (!configMap.ContainsKey(keyValue.Key) || !configMap[keyValue.Key].Equals(keyValue.Value))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// With apply true, each affected pair is added or overwritten. With false, each affected
        /// key is removed whatever its value, and absent keys are passed over by Remove.
        /// </summary>
        public static void ConditionalConfigMerge(IDictionary<string, string> mergedConfig, IDictionary<string, string> affectedParams, bool apply)
        {
            foreach (var keyValue in affectedParams)
            {
                if (apply)
                {
                    mergedConfig[keyValue.Key] = keyValue.Value;
                }
                else
                {
                    mergedConfig.Remove(keyValue.Key);
                }
            }
        }
    }
}
