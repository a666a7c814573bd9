using System.Collections.Generic;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.Environments;

namespace Ralsalia.Server.Common.ConfigEnvironments
{
    /// <summary>
    /// The configuration of a server process: values set at run time come first, then the
    /// settings kept in the database (the common ones, then this node's own), then the
    /// application's config file. It implements the provider interface again, so
    /// ConfigEnvironment reaches these lookups and not only the base class's.
    /// </summary>
    public class DatabaseBasedConfigProvider : CustomizableConfigProvider, IConfigEnvironmentProvider
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(DatabaseBasedConfigProvider));

        private readonly object valuesLock = new object();
        private Dictionary<string, string> databaseValues = new Dictionary<string, string>();

        public new string GetConfigString(string key)
        {
            if (!runtimeValues.ContainsKey(key))
            {
                lock (valuesLock)
                {
                    string value;
                    if (databaseValues.TryGetValue(key, out value))
                    {
                        return value;
                    }
                }
            }
            return base.GetConfigString(key);
        }

        public new bool HasConfigString(string key)
        {
            lock (valuesLock)
            {
                if (databaseValues.ContainsKey(key))
                {
                    return true;
                }
            }
            return base.HasConfigString(key);
        }

        /// <summary>
        /// Reads the common settings of the system from the database, replacing those read
        /// before. A system version other than these binaries' is logged.
        /// </summary>
        public void LoadCommonConfigFromDatabase(IPureDatabaseEnvironment databaseEnvironment)
        {
            IList<ConfigEntity> entries = databaseEnvironment.Storage.RunQuery(
                s => databaseEnvironment.CommonStorageOperations.GetServerConfigList(s));
            var values = new Dictionary<string, string>();
            foreach (ConfigEntity entry in entries)
            {
                values[entry.Name] = entry.Value;
            }
            lock (valuesLock)
            {
                databaseValues = values;
            }
            logger.InfoFormat("Loaded {0} common configuration values from the database", values.Count);

            string systemVersion;
            if (values.TryGetValue(ConfigParameter.SystemVersion, out systemVersion) && !VersionUtils.IsCompatibleWithSystemVersion(systemVersion))
            {
                logger.WarnFormat("The system version is {0}, these binaries are version {1}", systemVersion, VersionUtils.GetServerVersion());
            }
        }

        /// <summary>
        /// Adds the settings the database keeps on this server's node: where it listens and how
        /// it secures its transport.
        /// </summary>
        public void LoadSpecificServerConfigFromDatabase(IServerCommonEnvironment serverCommonEnvironment)
        {
            ServerNode node = serverCommonEnvironment.Storage.RunQuery(
                s => serverCommonEnvironment.CommonStorageOperations.GetServerNodeById(s, serverCommonEnvironment.ServerId));
            if (node == null)
            {
                logger.WarnFormat("Server node {0} not found, no server-specific configuration", serverCommonEnvironment.ServerId);
                return;
            }
            lock (valuesLock)
            {
                if (!string.IsNullOrEmpty(node.BindAddress))
                {
                    databaseValues[ConfigParameter.ServerBindAddress] = node.BindAddress;
                }
                databaseValues[ConfigParameter.ServerBindPort] = node.BindPort.ToString();
                databaseValues[ConfigParameter.UseSslTransport] = node.UseSslTransport.ToString();
                if (node.CertificateSubjectName != null)
                {
                    databaseValues[ConfigParameter.FindCertificateBySubjectName] = node.CertificateSubjectName;
                }
                if (node.CertificateIssuerName != null)
                {
                    databaseValues[ConfigParameter.FindCertificateByIssuerName] = node.CertificateIssuerName;
                }
            }
        }
    }
}
