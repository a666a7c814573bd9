/*
 * Resolves settings by trying each source in getMethods in order and returning the first non-null
 * value. Typed getters parse that string. The policy lookup reads the container's policy Config
 * entries by case-insensitive name, and any missing container, policy or configuration falls
 * through to the next source.
 */
namespace Ralsalia.Desktop.Service
{
    using System;
    using System.Globalization;
    using system = System;
    using Ralsalia.Common.SerializedObjects;
    using common = Ralsalia.Desktop.Common;

    public class Configuration : common.IConfiguration
    {
        /// <summary>
        /// Static and reassigned by every constructor, so it is shared across instances. Until one
        /// Configuration is constructed it is null, and GetConfigString throws
        /// NullReferenceException.
        /// </summary>
        public static Func<string, string>[] getMethods;

        public Configuration()
        {
            // The policy's configuration first, then the service's own .config.
            getMethods = new Func<string, string>[] { GetConfigStringFromPolicy, key => system.Configuration.ConfigurationManager.AppSettings[key] };
        }

        public string GetConfigString(string key)
        {
            foreach (var getMethod in getMethods)
            {
                var value = getMethod(key);
                if (value != null)
                {
                    return value;
                }
            }

            // Null when no source has the key. The typed getters then throw ArgumentNullException
            // from Parse.
            return null;
        }

        public int GetConfigInt(string key)
        {
            // Parsed with the invariant culture, so "1000" is read the same on any system locale.
            return int.Parse(GetConfigString(key), CultureInfo.InvariantCulture);
        }

        public bool GetConfigBool(string key)
        {
            // bool.Parse accepts "true" or "false" in any letter case, with surrounding
            // whitespace.
            return bool.Parse(GetConfigString(key));
        }

        public double GetConfigDouble(string key)
        {
            return double.Parse(GetConfigString(key), CultureInfo.InvariantCulture);
        }

        public long GetConfigLong(string key)
        {
            // Parsed with the current culture, unlike the int and double getters.
            return long.Parse(GetConfigString(key));
        }

        private string GetConfigStringFromPolicy(string key)
        {
            ConfigurationType[] configurations = GetPolicyConfiguration();
            if (configurations == null)
            {
                return null;
            }

            return FindConfigValue(configurations, key);
        }

        private string FindConfigValue(ConfigurationType[] configurations, string key)
        {
            foreach (ConfigurationType current in configurations)
            {
                // The first case-insensitive name match wins. If its Value is null, the lookup
                // continues with the next source.
                if (system.String.Compare(current.Name, key, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    return current.Value;
                }
            }

            return null;
        }

        private ConfigurationType[] GetPolicyConfiguration()
        {
            var container = T.Self.UnsafeGetContainer();
            if (container == null || container.Policy == null || container.Policy.Configuration == null)
            {
                return null;
            }

            return container.Policy.Configuration.Config;
        }

        public string[] GetConfigMultiString(string key)
        {
            string csv = GetConfigString(key);
            // Splits on ';' and drops empty parts, so "a;;b;" gives ["a","b"]. A missing key
            // leaves csv null, and Split then throws NullReferenceException.
            return csv.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
        }
    }
}
