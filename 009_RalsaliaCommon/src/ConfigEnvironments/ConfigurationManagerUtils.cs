/*
 * Static helpers over System.Configuration. They give typed reads from the running application's
 * appSettings that fall back to a default, and read or write appSettings in another executable's
 * config file. The three ReadParamFrom...Config methods join a directory with a fixed executable
 * name via GetFileName and hand the path to ReadParamFromConfig.
 */
namespace Ralsalia.Common.ConfigEnvironments
{
    using System;
    using System.Configuration;
    using System.Globalization;
   
    using Ralsalia.Common.Logger;

    public static class ConfigurationManagerUtils
    {
        public static void RefreshLog4NetConfig()
        {
            // Drops the cached log4net section so the next read loads it from disk again.
            ConfigurationManager.RefreshSection("log4net");
        }

        public static bool GetConfigBool(string key, bool defaultValue)
        {
            string value = ConfigurationManager.AppSettings[key];
            try
            {
                // A missing key gives defaultValue. bool.Parse accepts "true" or "false" in any
                // case; anything else, such as "1", throws and is turned into defaultValue.
                return value != null ? bool.Parse(value) : defaultValue;
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }

        public static int GetConfigInt(string key, int defaultValue)
        {
            string value = ConfigurationManager.AppSettings[key];
            try
            {
                // A fresh NumberFormatInfo keeps parsing independent of the current culture. "42"
                // gives 42, while "1,000" or a value beyond int range throws and yields
                // defaultValue.
                return value != null ? int.Parse(value, new NumberFormatInfo()) : defaultValue;
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }

        public static string ReadParamFromManagementConfig(string managementServerDir, string keyToSearch)
        {
            return ReadParamFromConfig(GetFileName(managementServerDir, "Ralsalia.Management.Service.exe"), keyToSearch);
        }

        public static string ReadParamFromServerConfig(string serverDir, string keyToSearch)
        {
            return ReadParamFromConfig(GetFileName(serverDir, "Ralsalia.Server.Service.exe"), keyToSearch);
        }

        public static string ReadParamFromServerToolsConfig(string serverDir, string keyToSearch)
        {
            return ReadParamFromConfig(GetFileName(serverDir, "Ralsalia.Server.Tools.exe"), keyToSearch);
        }

        public static string ReadParamFromConfig(string exeConfigPath, string keyToSearch)
        {
            // OpenExeConfiguration takes the executable path and opens that executable's companion
            // .config file.
            Configuration config = ConfigurationManager.OpenExeConfiguration(exeConfigPath);
            var pset = config.AppSettings.Settings[keyToSearch];
            if (pset != null)
            {
                return config.AppSettings.Settings[keyToSearch].Value;
            }

            return null;
        }

        public static void WriteParamToConfig(string exeConfigPath, string key, string value)
        {
            Configuration config = ConfigurationManager.OpenExeConfiguration(exeConfigPath);
            // Removing first leaves the key holding only the new value, whether or not it existed
            // before.
            config.AppSettings.Settings.Remove(key);
            config.AppSettings.Settings.Add(key, value);

            // When the section is locked the change is not saved, and no error is raised.
            if (!config.AppSettings.SectionInformation.IsLocked)
            {
                config.Save(ConfigurationSaveMode.Modified);
            }

            // Makes this process's ConfigurationManager.AppSettings reread the section on its next
            // access.
            ConfigurationManager.RefreshSection("appSettings");
        }

        /// <summary>
        /// Adds a backslash only when missing: "C:\Srv" and "C:\Srv\" both give
        /// "C:\Srv\Ralsalia.Server.Service.exe".
        /// </summary>
        private static string GetFileName(string serverDir, string configFileName)
        {
            var managementServerFolder = serverDir;
            if (!managementServerFolder.EndsWith("\\"))
            {
                managementServerFolder = managementServerFolder + "\\";
            }

            return managementServerFolder + configFileName;
        }
    }
}
