/*
 * Copies resource-manager registry data from the newly loaded Bi system hive into the merged
 * system hive before commit. OnPreCommit stores the parameters for the helper methods. It acts
 * only when IsBiUpdate and IsWin10 both pass, then clones the ResourceManager and
 * ResourcePolicyStore subtrees in that order.
 */
using Ralsalia.Desktop.Service;
using Ralsalia.Desktop.Tee;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Desktop.Shims
{
    public class ResourceManagerShim : IOnPreCommit
    {
        private CommitParameters commitParameters;

        public void OnPreCommit(CommitParameters commitParameters)
        {
            this.commitParameters = commitParameters;
            if (!IsBiUpdate()) {
                return;
            }
            if (!IsWin10()) {
                return;
            }
            CloneSubkeyFromBiToMerged("ResourceManager");
            CloneSubkeyFromBiToMerged("ResourcePolicyStore");
        }

        private bool IsBiUpdate()
        {
            // Only DownloadImage operations count, and only when the manifest catalog carries a
            // change-set image; a null anywhere along that chain gives false instead of throwing.
            if (commitParameters.Operation != CommitOperation.DownloadImage) 
            {
                return false;
            }
            return commitParameters.ManifestCatalog != null &&
                commitParameters.ManifestCatalog.ImageIngredients != null &&
                commitParameters.ManifestCatalog.ImageIngredients.ChangeSetImage != null;
        }

        private bool IsWin10() {
            // The Windows 10 check reads the merged software hive, not the Bi one, so it tests the
            // system being committed into.
            OSVersion osVersion = T.Self.GetOsFamilyVersion(commitParameters.LoadedMergedSoftwareHive);
            return OsVersionUtils.IsWin10AnyBitness(osVersion);
        }

        private void CloneSubkeyFromBiToMerged(string subKeyName)
        {
            // Both subtrees are taken relative to the parent path that PathUtils.DirName returns
            // for each loaded hive, so source and target differ only in that root.
            string biSystemHivePath = PathUtils.DirName(commitParameters.LoadedNewBiSystemHive);
            string mergedSystemHivePath = PathUtils.DirName(commitParameters.LoadedMergedSystemHive);
            string resourceManagerPathBi = PathUtils.FullPath(biSystemHivePath, subKeyName);
            string resourceManagerPathMerged = PathUtils.FullPath(mergedSystemHivePath, subKeyName);
            T.Self.CloneSubtree(resourceManagerPathBi, resourceManagerPathMerged);
        }
    }
}
