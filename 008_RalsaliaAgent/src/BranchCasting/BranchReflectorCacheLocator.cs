/*
 * Chooses the branch reflector cache directory: the agent work directory, or that path with its
 * volume letter changed to the first character of the configured cache drive.
 */
using Ralsalia.Common;
using Ralsalia.Common.ConfigEnvironments;

namespace Ralsalia.Agent.BranchCasting
{
    public static class BranchReflectorCacheLocator
    {
        public static string GetBranchReflectorCacheLocation(string agentWorkDir)
        {
            var brCacheDrive = ConfigEnvironment.GetConfigString("branchReflectorCacheDrive", null);
            if (brCacheDrive != null)
            {
                return PathUtils.ChangeVolumeLetter(agentWorkDir, brCacheDrive[0]);
            }
            return agentWorkDir;
        }
    }
}
