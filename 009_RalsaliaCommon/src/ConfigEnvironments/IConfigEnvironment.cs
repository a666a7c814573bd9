/*
 * Typed read access to configuration strings by key, where each getter takes a default value and
 * the backing store is swapped in through SetProvider.
 */
namespace Ralsalia.Common.ConfigEnvironments
{
    public interface IConfigEnvironment
    {
        void SetProvider(IConfigEnvironmentProvider newProvider);
        bool HasConfigString(string key);
        string GetConfigString(string key, string defaultValue);
        long GetConfigNumericLong(string key, long defaultValue);
        int GetConfigNumericInt(string key, int defaultValue);
        uint GetConfigNumericUint(string key, uint defaultValue);
        bool GetConfigBool(string key, bool defaultValue);
        double GetConfigNumericDouble(string key, double defaultValue);
    }
}
