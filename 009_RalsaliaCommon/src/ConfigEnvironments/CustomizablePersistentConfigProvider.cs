/*
 * Adds file persistence to CustomizableConfigProvider, targeting the appSettings of the config
 * file opened from customConfigFileName. StoreConfigString sets the runtime value and updates the
 * key in an opened configuration object. StoreConfiguration writes all runtime values into a
 * freshly opened configuration and saves it through SaveConfiguration. File errors are logged as
 * warnings and never thrown, so runtime values stay set even when disk writes fail.
 */
namespace Ralsalia.Common.ConfigEnvironments
{
    using System;
    using System.Collections.Generic;
    using System.Configuration;

    using Ralsalia.Common.Logger;

    public class CustomizablePersistentConfigProvider : CustomizableConfigProvider, IPersistentConfigEnvironmentProvider
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(CustomizablePersistentConfigProvider));

        private readonly string customConfigFileName;

        public CustomizablePersistentConfigProvider(string customConfigFileName)
        {
            this.customConfigFileName = customConfigFileName;
        }

        public void StoreConfigString(string key, string value)
        {
            SetConfigString(key, value);

            try
            {
                var config = ConfigurationManager.OpenExeConfiguration(this.customConfigFileName);
                // Remove before Add so the key carries only the new value.
                config.AppSettings.Settings.Remove(key);
                config.AppSettings.Settings.Add(key, value);
            }
            catch (Exception e)
            {
                logger.Warn("Error updating configuration file", e);
            }
        }

        private void SaveConfiguration(Configuration config)
        {
            try
            {
                // A locked section is not saved; a warning is logged instead.
                if (!config.AppSettings.SectionInformation.IsLocked)
                {
                    config.Save(ConfigurationSaveMode.Modified);
                    logger.TraceFormat("Updating configuration file {0}", this.customConfigFileName);
                }
                else
                {
                    logger.WarnFormat("Error updating configuration file - file is in use");
                }
            }
            catch (Exception e)
            {
                logger.Warn("Error saving to configuration file", e);
            }
        }

        public void StoreConfiguration()
        {
            // Enumerating a copy keeps the loop apart from the writes SetConfigString makes to
            // runtimeValues.
            var runtimeConfigValues = new Dictionary<string, string>(this.runtimeValues);

            try
            {
                var persistentConfig = ConfigurationManager.OpenExeConfiguration(this.customConfigFileName);
                foreach (var runtimeValue in runtimeConfigValues)
                {
                    SetConfigString(runtimeValue.Key, runtimeValue.Value);
                    persistentConfig.AppSettings.Settings.Remove(runtimeValue.Key);
                    persistentConfig.AppSettings.Settings.Add(runtimeValue.Key, runtimeValue.Value);
                }

                // A single save covers all keys; an exception while opening or adding skips the
                // save entirely.
                SaveConfiguration(persistentConfig);
            }
            catch (Exception e)
            {
                logger.Warn("Error updating configuration file", e);
            }
        }
    }
}
