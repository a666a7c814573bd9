using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.FileSystem.Flattening;

namespace Ralsalia.Server.Common.Environments
{
    /// <summary>
    /// A CVD's policy is its merged policy image (the XML of its DesktopPolicy, as devices get it);
    /// the settings of its configuration section come before the central ones for that CVD. A
    /// reference CVD is not archived, nor one whose policy keeps no archives.
    /// </summary>
    public class ServerCvdUtils : IServerCvdUtils
    {
        public DesktopPolicy ParseDesktopPolicy(Policy policy)
        {
            return XmlUtils.XmlDeserializeFromString<DesktopPolicy>(policy.MergedImage);
        }

        public bool CanArchive(IServerCommonEnvironment environment, Pvd cvd)
        {
            return !cvd.Reference && new ArchiveManager(CreatePolicyBasedConfigEnvironment(environment, cvd)).GetMaxArchives() > 0;
        }

        public IConfigEnvironment CreatePolicyBasedConfigEnvironment(IServerCommonEnvironment environment, Pvd cvd)
        {
            Policy policy = environment.Storage.RunQuery(s => environment.CommonStorageOperations.GetPolicyByIdentifier(
                s, new PolicyIdentifier { Guid = cvd.PolicyID }, true));
            var provider = new StandaloneConfigEnvironmentProvider();
            if (policy != null)
            {
                DesktopPolicy desktopPolicy = ParseDesktopPolicy(policy);
                if (desktopPolicy.Configuration != null && desktopPolicy.Configuration.Config != null)
                {
                    AddContextConfigsToEnvironment(ConfigUtils.ToConfigEntryMap(desktopPolicy.Configuration.Config), provider);
                }
            }
            var configEnvironment = new ContextBasedConfigEnvironment();
            configEnvironment.SetProvider(provider);
            return configEnvironment;
        }

        public void AddContextConfigsToEnvironment(IDictionary<string, string> configEntryMap, IConfigEnvironmentProvider configEnvironment)
        {
            foreach (KeyValuePair<string, string> entry in configEntryMap)
            {
                configEnvironment.SetConfigString(entry.Key, entry.Value);
            }
        }
    }
}
