/*
 * A null-object provider: it reports no keys and an empty section list, while reading or writing a
 * value throws InvalidOperationException.
 */
namespace Ralsalia.Common.ConfigEnvironments
{
    using System;
    using System.Collections.Generic;

    public class EmptyConfigEnvironmentProvider : IConfigEnvironmentProvider
    {
        public string GetConfigString(string key)
        {
            throw new InvalidOperationException(
                "EmptyConfigEnvironmentProvider, configuration is read-only and empty");
        }

        public void SetConfigString(string key, string value)
        {
            throw new InvalidOperationException(
                "Set action is not supported for EmptyConfigEnvironmentProvider, configuration is read-only and empty");
        }

        public bool HasConfigString(string key)
        {
            // Callers that check HasConfigString first never reach the throwing GetConfigString.
            return false;
        }

        public IList<string> GetConfigSectionValues(string sectionPath)
        {
            // A new list is returned on each call, so callers may modify it.
            return new List<string>();
        }
    }
}
