using System;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Tee;
using Ralsalia.Desktop.Service;

// We currently export the chnages to servicing in the ChangeOS (BI) leaving the software hive without
// the corresponding updated entries.
// We want to bring the different sections of the servicing registry key from the changeos only as a whole.
// There are two reasons doing this:
// 1. The servicing key is not designed to be spread between the BI and CBSDelta.
// 2. Cleaning the entire CBSDelta causes heavy damage to the customers.

namespace Ralsalia.Desktop.Shims
{
    /// <summary>
    /// On image init or commit with a new base image, this replaces each configured servicing key
    /// in the merged SOFTWARE hive with the base image copy as a whole.
    /// </summary>
    public class CbsShim : IOnPreCommit
    {
        private static ILogger logger = LogFactory.GetLogger(typeof(CbsShim));

        public void OnPreCommit(CommitParameters commitParameters)
        {
            // Only DownloadImage and Migration take part. Other operations leave the servicing keys
            // untouched.
            if (commitParameters.Operation != CommitOperation.DownloadImage
                && commitParameters.Operation != CommitOperation.Migration)
            {
                return;
            }

            if (commitParameters.ManifestCatalog.ImageIngredients.ChangeSetImage == null)
            {
                // For CVD or Non-BI update we leave CBS alone.
                return;
            }

            // XP-era hives are skipped.
            if (T.Self.IsXpHive(commitParameters.LoadedMergedSoftwareHive))
            {
                return;
            }

            string[] keysToBring = SoftwareKeysToBringEntirelyFromBi();
            foreach (string key in keysToBring)
            {
                ReplaceWithBiKey(commitParameters, key);
            }
        }

        private string[] SoftwareKeysToBringEntirelyFromBi()
        {
            const char Separator = ';';
            string keysConfig = T.Self.GetConfigString("softwareKeysToBringEntirelyFromBi");
            // Empty entries are dropped, so an empty or trailing ";" config never sends an empty
            // suffix to the nuke. An empty suffix would delete the hive root.
            return keysConfig.Split(new[] { Separator }, StringSplitOptions.RemoveEmptyEntries);
        }

        private void ReplaceWithBiKey(CommitParameters commitParameters, string keySuffix)
        {
            string keyToCleanPath = PathUtils.FullPath(commitParameters.LoadedMergedSoftwareHive, keySuffix);
            // The old key must be removed before merging. Otherwise entries that exist only in the
            // merged hive would survive next to the base image copy.
            T.Self.NukeRegistryKey(keyToCleanPath);
            T.Self.MergeRegistry(
                            commitParameters.LoadedNewBiSoftwareHive, 
                            commitParameters.LoadedMergedSoftwareHive, 
                            keySuffix, 
                            T.Self.CreateEmptyHiveSieve());

            logger.DebugFormat("Successfully replaced entire CVD registry key SOFTWARE\\{0} with the BI key", keySuffix);
        }
    }
}
