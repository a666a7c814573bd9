/*
 * Key-value configuration store with string get, set and presence checks, plus a listing of the
 * values under a section path.
 */
using System.Collections.Generic;

namespace Ralsalia.Common.ConfigEnvironments
{
    public interface IConfigEnvironmentProvider
    {
        string GetConfigString(string key);
        void SetConfigString(string key, string value);        
        bool HasConfigString(string key);
        IList<string> GetConfigSectionValues(string sectionPath);
    }
}
