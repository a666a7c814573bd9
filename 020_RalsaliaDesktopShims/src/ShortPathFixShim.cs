/*
 * Expands 8.3 short paths stored in the registry of software hives, under Classes,
 * Wow6432Node\Classes and the WBEM Autorecover MOFs value. Four hook points feed one routine,
 * SafeFixShortPathsInAllClasses. Each hook passes the registry prefix it works on and the manifest
 * whose short names should be used for expansion. That routine walks each Classes tree
 * recursively, opening every subkey from HKLM by full path. It mends the default value of each
 * key, then mends the Autorecover MOFs multi-string. Every hook filters on the logical path so
 * that only software hives are touched.
 */
using System;
using Microsoft.Win32;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Service;
using Ralsalia.Desktop.Tee;

namespace Ralsalia.Desktop.Shims
{
    public class ShortPathFixShim : IPrepareAppLayerHive, IPrepareBaseLayerHive, IPrepareLiveAppLayerHive, IOnPreBiRegistryMerge
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(ShortPathFixShim));

        public void PrepareAppLayerHive(string logicalPath, LayerSetContext layerSetContext,
            string loadedPatch, ImageIdentifier imageIdentifier, IManifestCatalog catalog)
        {
            PrepareGenericLayerHive(logicalPath, layerSetContext, loadedPatch, imageIdentifier, catalog);
        }

        public void PrepareBaseLayerHive(string logicalPath, LayerSetContext layerSetContext,
            string loadedPatch, ImageIdentifier imageIdentifier, IManifestCatalog catalog)
        {
            PrepareGenericLayerHive(logicalPath, layerSetContext, loadedPatch, imageIdentifier, catalog);
        }

        public void PrepareLiveAppLayerHive(string logicalPath, string loadedPatch, IManifestCatalog catalog)
        {
            // The live app-layer case uses the delta manifest rather than an image manifest to
            // expand names.
            if (!IsSoftwareHive(logicalPath))
            {
                return;
            }

            SafeFixShortPathsInAllClasses(loadedPatch, catalog.DeltaManifest);
        }

        public void OnPreBiRegistryMerge(string logicalPath, string originalKeyPrefix, string patchKeyPrefix,
                     string changesetKeyPrefix, string mergedKeyPrefix, string oldKeyPrefix,
                     IManifestCatalog manifestCatalog, CommitOperation operation)
        {
            if (!IsSoftwareHive(logicalPath))
            {
                return;
            }

            var baseManifestForShortNamesExpander = GetBaseManifestForShortNamesExpander(manifestCatalog, operation);
            SafeFixShortPathsInAllClasses(mergedKeyPrefix, baseManifestForShortNamesExpander);
        }

        private IStreamingManifest GetBaseManifestForShortNamesExpander(IManifestCatalog manifestCatalog, CommitOperation operation)
        {
            // A migration expands against the new image's manifest; every other operation expands
            // against the old machine manifest.
            if (operation == CommitOperation.Migration)
            {
                return manifestCatalog.ImageIngredients.NewImage.Manifest;
            }

            return manifestCatalog.OldMachineManifest;
        }

        private static void PrepareGenericLayerHive(string logicalPath, LayerSetContext layerSetContext,
            string loadedPatch, ImageIdentifier imageIdentifier, IManifestCatalog catalog)
        {
            // Layers in any context other than NewLayers are left alone.
            if (layerSetContext != LayerSetContext.NewLayers)
            {
                return;
            }

            if (!IsSoftwareHive(logicalPath))
            {
                return;
            }

            SafeFixShortPathsInAllClasses(loadedPatch, catalog.GetImageManifest(imageIdentifier));
        }

        private static void SafeFixShortPathsInAllClasses(string prefix, IStreamingManifest manifest)
        {
            try
            {
                // The order is Classes, then Wow6432Node\Classes, then the WBEM key; an exception
                // in an earlier step skips the later ones for this prefix.
                var classes = PathUtils.FullPath(prefix, "\\Classes");
                var wow6432Node = PathUtils.FullPath(prefix, "\\Wow6432Node\\Classes");
                FixShortPaths(classes, manifest);
                FixShortPaths(wow6432Node, manifest);
                FixShortnamesAutoRecoverKey(prefix, manifest);
            }
            catch (QuitEventException)
            {
                logger.WarnFormat("Caught quit event, throwing");
                // A quit event is rethrown so cancellation still propagates out of the hook.
                throw;
            }
            catch (Exception exception)
            {
                // Any other failure is only logged, so a broken hive does not fail the whole layer
                // or merge step.
                logger.WarnFormat("Failed to fix short paths, prefix {0}, exception: {1}", prefix, exception.ToString());
            }
        }

        private static void FixShortPaths(string prefix, IStreamingManifest manifest)
        {
            // A new expander, and so a new short-to-long map, is built from the manifest for every
            // call.
            IShortPathExpander expander = T.Self.CreateShortPathExpander(manifest);
            using (INativeKey hklmKey = T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, prefix, Win32Defs.RegSAM.AllAccess))
            {
                T.Self.FixShortPaths(hklmKey, prefix, expander);
            }
        }

        /// <summary>
        /// A null key is a no-op, which covers a Classes or Wow6432Node tree that does not exist in
        /// the hive.
        /// </summary>
        public static void FixShortPaths(INativeKey key, string keyPath, IShortPathExpander expander)
        {
            if (key == null)
            {
                return;
            }

            // The empty value name selects the key's default value; it is mended before the
            // subkeys are walked, and its errors are logged without stopping the walk.
            SafeFixShortPathComValue(key, keyPath, expander);
            foreach (var subkeyName in key.GetSubKeyNames())
            {
                FixSubkey(keyPath, subkeyName, expander);
            }
        }


        private static void SafeFixShortPathComValue(INativeKey key, string keyPath, IShortPathExpander expander)
        {
            try
            {
                const string valueName = "";
                T.Self.FixShortPathComValue(key, keyPath, valueName, expander);
            }
            catch (Exception exception)
            {
                logger.WarnFormat("FixShortPathComValue failed, keyPath: {0}, message: {1}", keyPath, exception.Message);
            }
        }

        private static void FixSubkey(string keyPath, string subkeyName, IShortPathExpander expander)
        {
            var subkeyPath = PathUtils.FullPath(keyPath, subkeyName);
            logger.VerboseFormat("Trying to fix subkey {0}", subkeyPath);
            // Each subkey is reopened from HKLM by full path with full access; a subkey that
            // cannot be opened is logged and skipped, and its branch is not walked.
            var key = SafeTryOpenSubKey(Win32Defs.HKEY_LOCAL_MACHINE, subkeyPath, Win32Defs.RegSAM.AllAccess);
            try
            {
                if (key != null)
                {
                    T.Self.FixShortPaths(key, subkeyPath, expander);
                }
            }
            finally
            {
                // The subkey handle is released even when the recursive fix throws.
                if (key != null)
                {
                    key.Dispose();
                }
            }
        }


        private static bool IsSoftwareHive(string path)
        {
            // A match needs a backslash before the name, ignoring case: "...\config\SOFTWARE"
            // matches, while "software" alone or "...\software.dat" does not.
            return path.EndsWith("\\software", StringComparison.OrdinalIgnoreCase);
        }

        private static INativeKey SafeTryOpenSubKey(IntPtr root, string path, Win32Defs.RegSAM access)
        {
            try
            {
                return T.Self.OpenNativeKey(root, path, access);
            }
            catch (QuitEventException)
            {
                // Only the quit event escapes; every other open failure turns into a null key.
                throw;
            }
            catch (Exception exception)
            {
                logger.WarnFormat("SafeTryOpenSubKey failed to open path {0} with {1}", path, exception.Message);
                return null;
            }
        }


        private static void FixShortnamesAutoRecoverKey(string mergedKeyPrefix, IStreamingManifest manifest)
        {
            IShortPathExpander expander = T.Self.CreateShortPathExpander(manifest);
            using (INativeKey key = OpenAutoRecoverKey(mergedKeyPrefix))
            {
                // Only the "Autorecover MOFs" value under Microsoft\WBEM\CIMOM is mended here,
                // with a fresh expander built from the same manifest.
                T.Self.FixShortPathMultiString(key, "Autorecover MOFs", expander);
            }
        }


        private static INativeKey OpenAutoRecoverKey(string prefix)
        {
            return T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, PathUtils.FullPath(prefix, "Microsoft\\WBEM\\CIMOM"), Win32Defs.RegSAM.AllAccess);
        }
    }
}
