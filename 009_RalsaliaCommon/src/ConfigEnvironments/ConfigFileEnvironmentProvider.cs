/*
 * Reads settings from the running application's own configuration file through
 * ConfigurationManager. It acts as a read-only provider: lookups, key checks and section listing
 * work, while SetConfigString always throws.
 */
namespace Ralsalia.Common.ConfigEnvironments
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.Configuration;

    using Ralsalia.Common.Logger;

    public class ConfigFileEnvironmentProvider : IConfigEnvironmentProvider
    {
        public string GetConfigString(string key)
        {
            return ConfigurationManager.AppSettings[key];
        }

        public void SetConfigString(string key, string value)
        {
            throw new InvalidOperationException(
                "Set action is not supported for ConfigFileProvider, configuration is read-only");
        }

        public bool HasConfigString(string key)
        {
            // Compares each key in AppSettings.AllKeys with == (exact ordinal equality), so
            // existence is answered without reading the value.
            return Array.Exists(ConfigurationManager.AppSettings.AllKeys, arrayKey => arrayKey == key);
        }

        public IList<string> GetConfigSectionValues(string sectionPath)
        {
            IList<string> values = new List<string>();

            // The cast throws InvalidCastException if the section exists but is not a
            // NameValueCollection. A missing section gives null, and the method returns an empty
            // list.
            var section = (NameValueCollection)ConfigurationManager.GetSection(sectionPath);
            if (section == null)
            {
                return values;
            }

            // Enumerating a NameValueCollection yields its keys, so values come out in key order:
            // a section with a=1, b=2 gives ["1", "2"].
            foreach (string arrayKey in section)
            {
                values.Add(section[arrayKey]);
            }

            return values;
        }
    }
}
