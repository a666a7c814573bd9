using System.Collections.Generic;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.Environments
{
    /// <summary>
    /// CVD rules shared by the server and the management server: policy settings and archiving.
    /// </summary>
    public interface IServerCvdUtils
    {
        DesktopPolicy ParseDesktopPolicy(Policy policy);

        /// <summary>
        /// Whether the CVD's upload about to be committed should be kept as an archive.
        /// </summary>
        bool CanArchive(IServerCommonEnvironment environment, Pvd cvd);

        /// <summary>
        /// The configuration as the CVD's policy sets it.
        /// </summary>
        IConfigEnvironment CreatePolicyBasedConfigEnvironment(IServerCommonEnvironment environment, Pvd cvd);

        /// <summary>
        /// Puts the given settings into the configuration of one client's context.
        /// </summary>
        void AddContextConfigsToEnvironment(IDictionary<string, string> configEntryMap, IConfigEnvironmentProvider configEnvironment);
    }
}
