using System.Configuration;
using Ralsalia.Common.DesktopConfiguration;

namespace Ralsalia.Desktop.Common
{
    /// <summary>
    /// The program's own configuration: the appSettings of its .config file, over the built-in
    /// defaults of <see cref="ConfigurationDefaults"/>.
    /// </summary>
    public class RealConfiguration
    {
        /// <summary>
        /// Reads the .config file again, so a value written since (as WinPE mode does) is seen.
        /// </summary>
        public static void CreateConfiguration()
        {
            ConfigurationManager.RefreshSection("appSettings");
        }

        /// <summary>
        /// The .config value, else the default; null for a key that neither has.
        /// </summary>
        public static string GetConfigString(string key)
        {
            return GetLocalConfigString(key) ?? ConfigurationDefaults.GetConfigString(key);
        }

        /// <summary>
        /// The value in the program's own .config file only; null when it has none.
        /// </summary>
        public static string GetLocalConfigString(string key)
        {
            return ConfigurationManager.AppSettings[key];
        }
    }
}
