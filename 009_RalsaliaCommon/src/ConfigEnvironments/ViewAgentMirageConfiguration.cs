/*
 * Reads a server URL from the local machine registry at construction and splits it into an address
 * and a transport flag. The registry key path and value name come from two ConfigEnvironment
 * settings. TryUsingViewAgentRegistryConfig reads the value, ParseMirageServerUrlStringValue picks
 * the prefix, and ParseServerUrlWithPrefix fills the properties. Any exception along this path is
 * logged as a warning instead of being thrown.
 */
namespace Ralsalia.Common.ConfigEnvironments
{
    using System;

    using Microsoft.Win32;

    using Ralsalia.Common.Logger;

    public class ViewAgentMirageConfiguration
    {
        private const string MirageNonSslPrefix = "mirage://";
        private const string MirageSslPrefix = "mirages://";
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(ViewAgentMirageConfiguration));

        /// <summary>
        /// True only when a recognized prefix is followed by a non-empty address.
        /// </summary>
        public bool MirageServerConfigAvailable { get; private set; }

        public string MirageServerAddress { get; private set; }

        public bool MirageUseSslTransport { get; private set; }

        public ViewAgentMirageConfiguration()
        {
            try
            {
                MirageServerConfigAvailable = false;
                TryUsingViewAgentRegistryConfig();
            }
            catch (Exception e)
            {
                logger.WarnFormat("Failed to parse View Agent Mirage server configuration: {0}", e.Message);
            }
        }

        private string GetRegistryStringValue(string keyPath, string valueName)
        {
            // OpenSubKey under HKEY_LOCAL_MACHINE returns null for a missing key, which GetValue
            // turns into a null result. The using block disposes the opened key.
            using (RegistryKey subkey = Registry.LocalMachine.OpenSubKey(keyPath))
            {
                return GetValue(keyPath, valueName, subkey);
            }
        }

        private static string GetValue(string keyPath, string valueName, RegistryKey key)
        {
            if (key == null)
            {
                logger.TraceFormat("Did not find View Agent key {0}", keyPath);
                return null;
            }

            object value = key.GetValue(valueName);
            if (value == null)
            {
                logger.TraceFormat("Found View Agent key {0}, but didn't find value {1}", keyPath, valueName);
                return null;
            }

            logger.TraceFormat("Found value: {0}", value);
            // The cast throws if the registry value is not a string, and the constructor's catch
            // turns that into a warning.
            return (string)value;
        }

        private void TryUsingViewAgentRegistryConfig()
        {
            string keyPath = ConfigEnvironment.GetConfigString("mirageServerUrlViewKey");
            string valueName = ConfigEnvironment.GetConfigString("mirageServerUrlViewValueName");

            string mirageServerUrl = GetRegistryStringValue(keyPath, valueName);
            if (mirageServerUrl == null)
            {
                // A missing key or value leaves all properties at their defaults.
                return;
            }

            ParseMirageServerUrlStringValue(mirageServerUrl);
        }

        private void ParseMirageServerUrlStringValue(string mirageServerUrl)
        {
            if (mirageServerUrl.StartsWith(MirageNonSslPrefix, StringComparison.OrdinalIgnoreCase))
            {
                ParseServerUrlWithPrefix(mirageServerUrl, MirageNonSslPrefix, false);
            }
            else if (mirageServerUrl.StartsWith(MirageSslPrefix, StringComparison.OrdinalIgnoreCase))
            {
                ParseServerUrlWithPrefix(mirageServerUrl, MirageSslPrefix, true);
            }
        }

        private void ParseServerUrlWithPrefix(string mirageServerUrl, string prefix, bool useSsl)
        {
            MirageUseSslTransport = useSsl;
            MirageServerAddress = mirageServerUrl.Substring(prefix.Length);

            // The SSL flag and address are assigned before this check, so an empty address leaves
            // them set while MirageServerConfigAvailable stays false.
            if (string.IsNullOrEmpty(MirageServerAddress))
            {
                logger.WarnFormat("Mirage server address is empty, value is: {0}", mirageServerUrl);
                return;
            }

            MirageServerConfigAvailable = true;
            logger.DebugFormat("Using View Agent Mirage server configuration: address={0} ssl={1}",
                MirageServerAddress, MirageUseSslTransport);
        }
    }
}
