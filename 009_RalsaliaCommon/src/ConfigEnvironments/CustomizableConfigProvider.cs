/*
 * Answers configuration lookups from three layers in priority order. First come values set at
 * runtime in memory, then an optional custom config file loaded by AddCustomConfig, then the
 * application's own config file through ConfigFileEnvironmentProvider. SetConfigString writes only
 * the in-memory layer. When the custom file cannot be opened, an empty one is created; if that
 * also fails, the custom layer is left out of lookups.
 */
namespace Ralsalia.Common.ConfigEnvironments
{
    using System;
    using System.Collections.Generic;
    using System.Configuration;
    using System.IO;
    using System.Text.RegularExpressions;

    using Ralsalia.Common.Logger;

    public class CustomizableConfigProvider : IConfigEnvironmentProvider
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(CustomizableConfigProvider));

        private readonly ConfigFileEnvironmentProvider baseConfig;

        /// <summary>
        /// Protected so derived providers, such as the persistent one, can read the runtime layer.
        /// </summary>
        protected readonly Dictionary<string, string> runtimeValues;

        /// <summary>
        /// Null until AddCustomConfig loads a file; HasLocalConfigString treats null as having no
        /// keys.
        /// </summary>
        private Configuration customConfig;

        public CustomizableConfigProvider()
        {
            baseConfig = new ConfigFileEnvironmentProvider();
            runtimeValues = new Dictionary<string, string>();
            customConfig = null;
        }

        public string GetConfigString(string key)
        {
            // A key set to null at runtime still wins here and returns null.
            if (runtimeValues.ContainsKey(key))
            {
                return runtimeValues[key];
            }

            if (HasLocalConfigString(key))
            {
                return customConfig.AppSettings.Settings[key].Value;
            }

            return baseConfig.GetConfigString(key);
        }

        public void SetConfigString(string key, string value)
        {
            // The pattern matches a value that opens with a tag followed, after optional
            // whitespace, by another '<'. "<a><b/></a>" matches but "<a>" alone does not; matching
            // values are logged as a placeholder instead of their content.
            bool isRepositoryConfig = value != null && new Regex(@"^(<[^<]+>[\s]*<)").IsMatch(value);

            logger.InfoFormat(
                "Setting config: {0} has been set to '{1}'",
                key,
                isRepositoryConfig ? "<XML formatted data>" : value);

            runtimeValues[key] = value;
        }

        public bool HasConfigString(string key)
        {
            if (runtimeValues.ContainsKey(key))
            {
                return true;
            }

            if (HasLocalConfigString(key))
            {
                return true;
            }

            return baseConfig.HasConfigString(key);
        }

        public IList<string> GetConfigSectionValues(string sectionPath)
        {
            // Sections come only from the application's own config file; the runtime and custom
            // layers are not consulted.
            return baseConfig.GetConfigSectionValues(sectionPath);
        }

        public virtual void AddCustomConfig(string configBase)
        {
            // Replaces any earlier custom layer; a load that fails completely leaves it null.
            customConfig = LoadCustomConfig(configBase);
        }

        private bool HasLocalConfigString(string configKey)
        {
            if (customConfig == null)
            {
                return false;
            }

            return Array.Exists(customConfig.AppSettings.Settings.AllKeys, key => key == configKey);
        }

        private static Configuration LoadCustomConfig(string localConfigBase)
        {
            try
            {
                logger.DebugFormat("Loading custom configuration from {0}", localConfigBase);
                return ConfigurationManager.OpenExeConfiguration(localConfigBase);
            }
            catch (Exception ex)
            {
                logger.DebugFormat("Custom config is not available ({0}), creating empty configuration file", ex.Message);
                return CreateEmptyConfigFile(localConfigBase);
            }
        }

        private static Configuration CreateEmptyConfigFile(string localConfigBase)
        {
            string customConfigPath = localConfigBase;
            string customConfigPathWithExtension = localConfigBase + ".config";

            try
            {
                Directory.CreateDirectory(StringUtils.GetParentPath(customConfigPath));

                // File.Create truncates any file already at the base path, and Close releases the
                // handle at once.
                File.Create(customConfigPath).Close();

                var fileMap = new ExeConfigurationFileMap { ExeConfigFilename = "Temp" };

                // Opens a configuration mapped to the name "Temp". It is then written in full to
                // the base path plus ".config", the file that OpenExeConfiguration reads for that
                // base path.
                var config = ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None);

                config.SaveAs(customConfigPathWithExtension, ConfigurationSaveMode.Full);

                return config;
            }
            catch (Exception e)
            {
                logger.WarnFormat(
                    "Unable to create empty configuration file {0}: {1}",
                    customConfigPathWithExtension,
                    e.Message);
                // Returning null disables the custom layer instead of making AddCustomConfig fail.
                return null;
            }
        }
    }
}
