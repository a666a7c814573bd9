/*
 * Keeps configuration purely in an in-memory dictionary with no file behind it; section listing is
 * not supported.
 */
namespace Ralsalia.Common.ConfigEnvironments
{
    using System;
    using System.Collections.Generic;

    public class StandaloneConfigEnvironmentProvider : IConfigEnvironmentProvider
    {
        private Dictionary<string, string> Entries { get; set; }

        public StandaloneConfigEnvironmentProvider()
        {
            Entries = new Dictionary<string, string>();
        }

        public string GetConfigString(string key)
        {
            // Throws KeyNotFoundException for a missing key, so check HasConfigString first.
            return Entries[key];
        }

        public void SetConfigString(string key, string value)
        {
            // Adds or overwrites the entry; a null value is stored as is.
            Entries[key] = value;
        }

        public bool HasConfigString(string key)
        {
            return Entries.ContainsKey(key);
        }

        public IList<string> GetConfigSectionValues(string sectionPath)
        {
            throw new NotSupportedException();
        }
    }
}
