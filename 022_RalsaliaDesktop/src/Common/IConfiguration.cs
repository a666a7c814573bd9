/*
 * Typed configuration lookups by string key, returning a string, an int, a bool, a double, a long
 * or a string array.
 */
namespace Ralsalia.Desktop.Common
{
    public interface IConfiguration
    {
        string GetConfigString(string key);

        int GetConfigInt(string key);

        bool GetConfigBool(string key);

        double GetConfigDouble(string key);

        long GetConfigLong(string key);
        
        string[] GetConfigMultiString(string key);
    }
}
