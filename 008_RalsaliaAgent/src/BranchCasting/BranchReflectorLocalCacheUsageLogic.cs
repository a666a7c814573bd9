/*
 * Decides whether a configuration change makes the branch reflector start or stop serving locally
 * cached files. It snapshots the old configuration's flags and the current global configuration
 * into one state object and answers two questions from it.
 */
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Agent.BranchCasting
{
    public class BranchReflectorLocalCacheUsageLogic
    {
        public BranchReflectorLocalCacheUsageLogic(ServerConfiguration oldConfig, bool localCacheNotReady)
        {
            state = new BranchReflectorConfigsState(oldConfig, localCacheNotReady);
        }

        /// <summary>
        /// True when local files will be used and either they were not used before, or the
        /// reflector was paused, is now running and the local cache is not ready. Example: old
        /// enabled and paused with local files on, new enabled and unpaused, cache not ready. Here
        /// usedLocalFiles is true but the second clause holds, so the result is true.
        /// </summary>
        public bool IsStartingToUseLocalCache()
        {
            return (!state.usedLocalFiles || (state.wasPausedBranchReflector && !state.brPaused && state.localCacheNotReady)) && state.willUseLocalFiles;
        }

        /// <summary>
        /// True only while the reflector stays enabled and local files are switched off; disabling
        /// the reflector does not count as stopping.
        /// </summary>
        public bool IsStoppingToUseLocalCache()
        {
            return state.usedLocalFiles && !state.willUseLocalFiles && state.brEnabled;
        }

        private readonly BranchReflectorConfigsState state;

        private class BranchReflectorConfigsState
        {
            public readonly bool usedLocalFiles;
            public readonly bool wasPausedBranchReflector;
            public readonly bool brEnabled;
            public readonly bool brPaused;
            private readonly bool useLocalFiles;
            public readonly bool willUseLocalFiles;
            public readonly bool localCacheNotReady;


            public BranchReflectorConfigsState(ServerConfiguration oldConfig, bool localCacheNotReady)
            {
                this.localCacheNotReady = localCacheNotReady;
                // Old values come from the previous configuration and new ones from
                // ConfigEnvironment, with the same defaults on both sides.
                usedLocalFiles = GetValue(oldConfig, "enableBranchReflector", false) && GetValue(oldConfig, "branchReflectorsUseLocalFiles", true);
                wasPausedBranchReflector = GetValue(oldConfig, "pauseBranchReflector", false) && GetValue(oldConfig, "enableBranchReflector", false);
                brEnabled = ConfigEnvironment.GetConfigBool("enableBranchReflector", false);
                brPaused = ConfigEnvironment.GetConfigBool("pauseBranchReflector", false);
                useLocalFiles = ConfigEnvironment.GetConfigBool("branchReflectorsUseLocalFiles", true);
                willUseLocalFiles = brEnabled && useLocalFiles;
            }

            private static bool GetValue(ServerConfiguration cfg, string key, bool defaultValue)
            {
                // A present value must be text that bool.Parse accepts; a missing key falls back
                // to the default.
                if (cfg.HasConfigString(key)) return bool.Parse(cfg.GetConfigString(key));
                return defaultValue;
            }

            public override string ToString()
            {
                return string.Format("BR old state: [used local cache: {0}, was enabled and paused: {1}], new state: [br enabled: {2}, br paused: {3}, use local cache: {4}]",
                    usedLocalFiles, wasPausedBranchReflector, brEnabled, brPaused, useLocalFiles);
            }
        }

        public override string ToString()
        {
            return state.ToString();
        }
    }
}
