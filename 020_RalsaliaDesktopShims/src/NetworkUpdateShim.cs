/*
 * Keeps the original machine's network configuration across image updates and records which
 * network components an image change adds or removes. During the base-image registry merge, the
 * network and adapter class subtrees of the merged system hive are overwritten with the original
 * copies. While app-layer hives are prepared, each layer's adapter component IDs are cached in a
 * static map keyed by image identifier. At pre-commit of an image operation, OEM INFs are cleaned
 * first; then every network class and the adapter class are compared across the original, old, new
 * and changeset hives, the add/delete sets are written to the merged software hive, and deleted
 * components' InfPath values are redirected to the retired INF folder.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.DesktopUtils;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Service;
using Ralsalia.Desktop.Tee;

namespace Ralsalia.Desktop.Shims
{
    public class NetworkUpdateShim : IOnBiRegistryMerge, IPrepareAppLayerHive, IOnStartup, IOnPreCommit
    {
        /// <summary>
        /// Static, so adapter IDs recorded by PrepareAppLayerHive on one instance are still visible
        /// when pre-commit runs on another; a repeated identifier overwrites its earlier entry, and
        /// AddLayerAdapters needs an entry for every layer it is given.
        /// </summary>
        private static Dictionary<ImageIdentifier, ComponentIdToGuids> imageIdentifierToAdapters =
            new Dictionary<ImageIdentifier, ComponentIdToGuids>();
        
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(NetworkUpdateShim));
        /// <summary>
        /// Hive prefixes are copied from CommitParameters at the start of Go, and every
        /// Get*ComponentIds call reads them; the old base-image and changeset prefixes may be null.
        /// </summary>
        private string loadedOrigSystemPrefix;
        private string loadedNewBiSystemPrefix;
        private string loadedMergedSystemPrefix;
        private string loadedOldBiSystemPrefix;
        private string loadedMergedSoftwarePrefix;
        private string loadedChangesetSystemPrefix;
        /// <summary>
        /// Set by Initialize and read by the InfPath rewrite, which is why OnPreCommit calls
        /// Initialize before Go.
        /// </summary>
        private string retiredInfPath;
        private IEnumerable<string> movedInfs;
        private IBaseImageIngredients ingredients;

        public void OnBiRegistryMerge(string logicalPath,
            string originalKeyPrefix, string patchKeyPrefix, string changesetKeyPrefix,
            string mergedKeyPrefix, string oldKeyPrefix,
            IManifestCatalog manifestCatalog)
        {
            // Only the system hive carries these keys; other hives pass through the merge
            // untouched.
            if (!IsSystemHive(logicalPath))
                return;
            
            // Cloning the original subtree over the merged one keeps the machine's own network
            // settings and adapter instances instead of the merged result.
            ReplaceMergedKeyWithOriginal(@"\Control\Network", originalKeyPrefix, mergedKeyPrefix);
            ReplaceMergedKeyWithOriginal(PathUtils.FullPath(@"\Control\Class", "{4D36E972-E325-11CE-BFC1-08002bE10318}"),
                originalKeyPrefix, mergedKeyPrefix);
        }

        private static void ReplaceMergedKeyWithOriginal(string keySuffix, string originalKeyPrefix, string mergedKeyPrefix)
        {
            var originalKeyPath = PathUtils.FullPath(originalKeyPrefix, keySuffix);
            var mergedKeyPath = PathUtils.FullPath(mergedKeyPrefix, keySuffix);
            
            // Example: with original prefix O and merged prefix M, O\Control\Network is cloned
            // onto M\Control\Network.
            T.Self.CloneSubtree(originalKeyPath, mergedKeyPath);
        }

        private static bool IsSystemHive(string path)
        {
            // Case-insensitive suffix match: "...\SYSTEM" and "...\system" qualify,
            // "...\systemprofile" does not.
            return path.EndsWith(@"\system", StringComparison.OrdinalIgnoreCase);
        }

        public void PrepareAppLayerHive(string logicalPath, LayerSetContext layerSetContext, string loadedPatch,
            ImageIdentifier imageIdentifier, IManifestCatalog catalog)
        {
            if (!IsSystemHive(logicalPath))
                return;

            var pathSuffix = PathUtils.FullPath(@"\Control\Class", "{4D36E972-E325-11CE-BFC1-08002bE10318}");
            var loadedPatchKeyPath = PathUtils.FullPath(loadedPatch, pathSuffix);
            // Reads adapter component IDs from this layer's loaded patch with the adapter flag
            // set; AddLayerAdapters later merges them into the old, new or changeset maps.
            imageIdentifierToAdapters[imageIdentifier] = T.Self.ComponentIds(loadedPatchKeyPath, true);
        }

        public void OnStartup(IStartupReport startupReport)
        {
            bool needsBoot;
            T.Self.ReviveNetwork(out needsBoot);
            
            logger.InfoFormat("NetworkReviver needed boot {0}", needsBoot);
            if (needsBoot)
                startupReport.RequestReboot();
        }

        public void OnPreCommit(CommitParameters commitParameters)
        {
            // Non-image commits skip both OEM INF cleaning and network component bookkeeping.
            if (!commitParameters.IsImageOperation())
                return;

            Initialize(commitParameters);
            Go(commitParameters);
        }

        private void Initialize(CommitParameters commitParameters)
        {
            var windowsDirectory = T.Self.GetFutureSystem().WindowsDirectory;
            retiredInfPath = PathUtils.FullPath(windowsDirectory, "MirageInfOld");
            // The returned INF names are what IsNotInMovedInfs matches InfPath values against.
            movedInfs = T.Self.CleanOemInfs(commitParameters);
        }

        private void Go(CommitParameters parameters)
        {
            loadedOrigSystemPrefix = parameters.LoadedOrigSystemHive;
            loadedNewBiSystemPrefix = parameters.LoadedNewBiSystemHive;
            loadedMergedSystemPrefix = parameters.LoadedMergedSystemHive;
            loadedOldBiSystemPrefix = parameters.LoadedOldBiSystemHive;
            loadedMergedSoftwarePrefix = parameters.LoadedMergedSoftwareHive;
            loadedChangesetSystemPrefix = parameters.LoadedChangesetSystemHive;

            ingredients = parameters.ManifestCatalog.ImageIngredients;
            
            // Each class is processed on its own; because ProcessNetworkEntity catches exceptions,
            // a failure in one class stops neither the other classes nor the adapter pass.
            foreach (var networkClassGuid in Constants.NetworkClassGuids)
            {
                ProcessNetworkClass(networkClassGuid);
            }

            ProcessAdapters();
        }

        private void ProcessNetworkClass(string networkClassGuid)
        {
            logger.InfoFormat("Processing network class {0}", networkClassGuid);
            var pathSuffix = PathUtils.FullPath(@"\Control\Network", networkClassGuid);
            ProcessNetworkEntity(pathSuffix, networkClassGuid, false);
        }

        private void ProcessAdapters()
        {
            logger.InfoFormat("Processing network adapters");
            ProcessNetworkEntity(PathUtils.FullPath(@"\Control\Class", "{4D36E972-E325-11CE-BFC1-08002bE10318}"), 
                "{4D36E972-E325-11CE-BFC1-08002bE10318}", true);
        }

        private void ProcessNetworkEntity(string pathSuffix, string guid, bool isAdapter)
        {
            logger.InfoFormat("ProcessNetworkEntity {0} {1} {2}", pathSuffix, guid, isAdapter);
            // Exceptions are logged as warnings, so a missing key or layer entry leaves that
            // entity's sets unwritten while the commit continues.
            try
            {
                ProcessNetworkEntityUnSafe(pathSuffix, guid, isAdapter);
            }
            catch (Exception e)
            {
                logger.WarnFormat("Failed to process {0}", e);
            }
        }

        private void ProcessNetworkEntityUnSafe(string pathSuffix, string guid, bool isAdapter)
        {
            var resultComponentIdsTree = GetNewComponentIds(pathSuffix, isAdapter);
            var originalComponentIdsTree = GetOrigComponentIds(pathSuffix, isAdapter);
            var changesetComponentIdsTree = GetChangesetComponentIds(pathSuffix, isAdapter);
            var baseComponentIdsTree = GetOldComponentIds(pathSuffix, isAdapter);
            
            // Delete candidates are IDs in the old base image but not the new one, restricted to
            // IDs the original machine has; add candidates are changeset IDs the original lacks.
            // Example: old {A,B}, new {B}, original {A,C}, changeset {C,D} gives delete {A} and
            // add {D}.
            var candidatesForDeleteTree = SubtractKeys(baseComponentIdsTree, resultComponentIdsTree);
            candidatesForDeleteTree.IntersectWith(originalComponentIdsTree.Keys);
            var candidatesForAddTree = SubtractKeys(changesetComponentIdsTree, originalComponentIdsTree);
            
            SaveNetworkComponentSet(guid, candidatesForDeleteTree, "Network Component Delete");
            SaveNetworkComponentSet(guid, candidatesForAddTree, "Network Component Add");
            
            // Only delete candidates get their InfPath redirected; since they were intersected
            // with the original keys, every lookup into originalComponentIdsTree succeeds.
            ModifyOemInfPath(pathSuffix, candidatesForDeleteTree, originalComponentIdsTree);
        }

        private ComponentIdToGuids GetOldComponentIds(string pathSuffix, bool isAdapter)
        {
            var result = new ComponentIdToGuids();
            // Without a previous base image nothing can be deleted: the empty map yields an empty
            // delete set.
            if (loadedOldBiSystemPrefix == null)
                return result;
            
            result = T.Self.ComponentIds(PathUtils.FullPath(loadedOldBiSystemPrefix, pathSuffix), isAdapter);
           
            // Adapters also come from the previous image's layers, taken from the static cache.
            if (isAdapter)
                AddLayerAdapters(result, ingredients.PreviousLayers);
            return result;
        }

        private ComponentIdToGuids GetOrigComponentIds(string pathSuffix, bool isAdapter)
        {
            return T.Self.ComponentIds(PathUtils.FullPath(loadedOrigSystemPrefix, pathSuffix), isAdapter);
        }

        private ComponentIdToGuids GetNewComponentIds(string pathSuffix, bool isAdapter)
        {
            var result = T.Self.ComponentIds(PathUtils.FullPath(loadedNewBiSystemPrefix, pathSuffix), isAdapter);
            
            if (isAdapter)
                AddLayerAdapters(result, ingredients.NewLayers);
            
            return result;
        }

        private ComponentIdToGuids GetChangesetComponentIds(string pathSuffix, bool isAdapter)
        {
            // Without a changeset hive nothing is added: the empty map yields an empty add set.
            if(loadedChangesetSystemPrefix == null)
                return new ComponentIdToGuids();
            
            var result = T.Self.ComponentIds(PathUtils.FullPath(loadedChangesetSystemPrefix, pathSuffix), isAdapter);
            
            if (isAdapter)
                AddLayerAdapters(result, ingredients.ChangeSetLayers);
            return result;
        }
        
        private void AddLayerAdapters(ComponentIdToGuids result, IImageIngredients[] multiLayerIngredients)
        {
            foreach (var layerIngredients in multiLayerIngredients)
            {
                // The indexer throws if PrepareAppLayerHive never recorded this layer; the
                // exception reaches the catch in ProcessNetworkEntity.
                var layerAdapters = imageIdentifierToAdapters[layerIngredients.Identifier];
                JoinComponentIdToGuids(result, layerAdapters);
            }
        }

        /// <summary>
        /// Merges right into left in place; missing keys get a new list and existing lists are
        /// extended, so duplicate GUIDs are kept. Example: left {A:[g1]}, right {A:[g2], B:[g3]}
        /// becomes {A:[g1,g2], B:[g3]}.
        /// </summary>
        private void JoinComponentIdToGuids(ComponentIdToGuids left, ComponentIdToGuids right)
        {
            foreach (var rightKey in right.Keys)
            {
                if (!left.ContainsKey(rightKey))
                    left[rightKey] = new List<string>();
                
                left[rightKey].AddRange(right[rightKey]);
            }
        }

        private void ModifyOemInfPath(string pathSuffix, HashSet<string> deleteSet, ComponentIdToGuids orig)
        {
            foreach (var componentId in deleteSet)
            {
                logger.InfoFormat("ModifyOemInfPath Component: {0}", componentId);
                var subKeys = orig[componentId];
                ModifyOemInfPath(pathSuffix, subKeys);
            }
        }

        private void ModifyOemInfPath(string pathSuffix, List<string> subKeys)
        {
            foreach (var subKey in subKeys)
            {
                // Subkey names come from the original hive but the edit lands in the merged hive,
                // whose subtrees for these paths were cloned from the original during the registry
                // merge.
                var fullKeyPath = PathUtils.FullPath(loadedMergedSystemPrefix, pathSuffix, subKey);
                logger.InfoFormat("ModifyOemInfPath KeyPath: {0}", fullKeyPath);
                SafeModifyOemInfPath(fullKeyPath);
            }
        }

        private void SafeModifyOemInfPath(string fullKeyPath)
        {
            try
            {
                // Failures are logged per key, so one bad key does not stop the remaining subkeys.
                ModifyOemInfPath(fullKeyPath);    
            }
            catch (Exception e)
            {
                logger.ErrorFormat("ModifyOemInfPath failed to fix key: {0} (Message: {1})", fullKeyPath, e.Message);
                logger.TraceFormat("Stack {0}", e.ToString());
            }
        }

        private void ModifyOemInfPath(string fullKeyPath)
        {
            using (var key = T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, fullKeyPath,
                                    Win32Defs.RegSAM.AllAccess))
            {
                // Three checks must all pass before the value is rewritten: InfPath exists, it is
                // a bare OEM INF name, and that name was retired in this commit.
                var infPath = NativeRegistryValue.AsString(key.GetValue("InfPath"));
                
                if (infPath == null)
                {
                    logger.InfoFormat("ModifyOemInfPath skipping KeyPath: {0} (no INF path)", fullKeyPath);
                    return;
                }
                
                if (IsNotOemInf(infPath))
                {
                    logger.InfoFormat("ModifyOemInfPath skipping KeyPath: {0} (not OEM inf: {1})", fullKeyPath, infPath);
                    return;
                }

                if (IsNotInMovedInfs(infPath))
                {
                    logger.InfoFormat("ModifyOemInfPath skipping KeyPath: {0} (not in MovedInfs: {1})", fullKeyPath, infPath);
                    return;
                }
                
                // Example: InfPath oem12.inf becomes the retired folder path under the Windows
                // directory joined with oem12.inf.
                var newValue = PathUtils.FullPath(retiredInfPath, infPath);
                logger.InfoFormat("ModifyOemInfPath modifying KeyPath: {0} New InfPath value {1}", fullKeyPath, newValue);
                key.SetValue(NativeRegistryValue.FromString("InfPath", newValue));
            }
        }

        private bool IsNotInMovedInfs(string infPath)
        {
            // Linear case-insensitive scan: oem12.inf matches a moved entry OEM12.INF.
            foreach (var movedInf in movedInfs)
            {
                if (String.Compare(movedInf, infPath, StringComparison.OrdinalIgnoreCase) == 0)
                    return false;
            }

            return true;
        }

        private static bool IsNotOemInf(string infPath)
        {
            // Case-insensitive; a bare name like oem12.inf counts as OEM, while a value not
            // starting with oem, or any value holding a backslash such as a full path, is
            // rejected.
            if (!infPath.StartsWith("oem", StringComparison.OrdinalIgnoreCase))
                return true;

            if (infPath.IndexOf('\\') != -1)
                return true;

            return false;
        }

        private void SaveNetworkComponentSet(string networkClassGuid, HashSet<string> components, string subKeyName)
        {
            // HashSet order is unspecified, so the multi-string order is arbitrary; an empty set
            // still writes an empty multi-string.
            var values = new List<string>(components).ToArray();
            logger.InfoFormat("SaveNetworkComponentSet GUID: {0}, ComponentIds: {1}, SubKey: {2}",
                networkClassGuid, string.Join(", ", values), subKeyName);

            // One subkey per set type under the service key in the merged software hive; each
            // class GUID is a value name, so successive classes accumulate side by side.
            var subPath = PathUtils.FullPath(loadedMergedSoftwarePrefix,
                @"\Ralsalia\Mirage Desktop Service", subKeyName);
            using (var subKey = T.Self.CreateNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, subPath, Win32Defs.RegSAM.AllAccess))
            {
                subKey.SetValue(NativeRegistryValue.FromMultiString(networkClassGuid, values));
            }
            
        }

        /// <summary>
        /// Keys of left that are absent from right; the GUID lists are ignored.
        /// </summary>
        private HashSet<string> SubtractKeys(ComponentIdToGuids left, ComponentIdToGuids right)
        {
            var result = new HashSet<string>(left.Keys);
            foreach (var key in right.Keys)
                result.Remove(key);

            return result;
        }
    }
}
