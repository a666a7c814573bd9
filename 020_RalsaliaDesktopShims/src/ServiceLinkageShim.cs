using System;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Resources;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Service;
using Ralsalia.Desktop.Tee;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Desktop.Shims
{
    /// <summary>
    /// Carries the Linkage subkeys of services over to the merged SYSTEM hive, both while an OS
    /// image is superimposed and before an image commit.
    /// </summary>
    public class ServiceLinkageShim : IOnPreCommit, IOnSuperimposeRegistryMerge
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(ServiceLinkageShim));

        private CommitParameters parameters;
        private string patchKeyPrefixForSuperimpose;
        private string mergedKeyPrefixForSuperimpose;

        public void OnSuperimposeRegistryMerge(string logicalPath, LayerSetContext layerSetContext, string patchKeyPrefix, string mergedKeyPrefix, IManifestCatalog manifestCatalog, ImageIdentifier imageIdentifier)
        {
            // The prefixes are stored before the filters run, so they always reflect the latest
            // merge call, even one that gets filtered out.
            patchKeyPrefixForSuperimpose = patchKeyPrefix;
            mergedKeyPrefixForSuperimpose = mergedKeyPrefix;

            if (!IsSystemHive(logicalPath))
            {
                return;
            }
            if (layerSetContext != LayerSetContext.NewLayers)
            {
                return;
            }

            CloneServiceLinkageKeysFromPatch();
        }

        public void OnPreCommit(CommitParameters parameters)
        {
            if (!parameters.IsImageOperation())
            {
                return;
            }

            Initialize(parameters);
            Go();
        }

        private void Initialize(CommitParameters parameters)
        {
            this.parameters = parameters;
        }

        private void Go()
        {
            using (INativeKey servicesKeys = OpenMergedServicesKey())
            {
                // This assumes the merged Services key opens. A null key here would throw, and
                // that throw would not be caught per service.
                foreach (string service in servicesKeys.GetSubKeyNames())
                {
                    HandleService(service);
                }
            }
        }

        private INativeKey OpenMergedServicesKey()
        {
            return OpenServicesKey(parameters.LoadedMergedSystemHive);
        }

        private void HandleService(string service)
        {
            // A failure on one service is logged and skipped, so it does not stop the rest from
            // being processed.
            try
            {
                logger.VerboseFormat("Checking for non device linkage in {0}", service);
                if (BiHasNonDeviceLinkage(service))
                {
                    CloneLinkage(service);
                }
            }
            catch (Exception exc)
            {
                logger.WarnFormat("Fail on service {0}, error {1}", service, exc);
            }
        }

        // Checks if the Linkage Export value has a single non-device entry.
        private bool BiHasNonDeviceLinkage(string service)
        {
            using (INativeKey exportKey = OpenBiLinkageKey(service))
            {
                return BiHasNonDeviceLinkage(exportKey);
            }
        }

        // Checks if the Linkage Export value has a single non-device entry.
        private bool BiHasNonDeviceLinkage(INativeKey key)
        {
            if (key == null)
            {
                return false;
            }

            NativeRegistryValue value = key.GetValue(Win32Defs.REG_Linkage_Export);
            if (value == null)
            {
                return false;
            }

            // Only a single entry qualifies. Zero entries or several entries leave the merged
            // linkage as it is.
            string[] valueStrings = value.AsMultiString();
            if (valueStrings.Length != 1)
            {
                return false;
            }

            // If there is a single reference and it doesn't start with '\', then it is not a device.
            return !valueStrings[0].StartsWith(@"\");
        }

        private INativeKey OpenServicesKey(string patchPrefix)
        {
            return T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, PathUtils.FullPath(patchPrefix, Win32Defs.REG_SERVICES_KEY_SUBPATH), Win32Defs.RegSAM.Read);
        }

        private void CloneLinkage(string serviceName)
        {
            logger.DebugFormat("Cloning linkage for {0}", serviceName);
            string subkeyName = ServiceLinkageKeySuffix(serviceName);
            // Copies the values from the new base-image linkage key over the merged one for the
            // same service.
            T.Self.CloneValues(PathUtils.FullPath(parameters.LoadedNewBiSystemHive, subkeyName),
                PathUtils.FullPath(parameters.LoadedMergedSystemHive, subkeyName));
        }

        private static string ServiceLinkageKeySuffix(string serviceName)
        {
            return PathUtils.FullPath(Win32Defs.REG_SERVICES_KEY_SUBPATH, serviceName, Win32Defs.REG_Linkage);
        }

        private INativeKey OpenBiLinkageKey(string serviceName)
        {
            return OpenLinkageKey(parameters.LoadedNewBiSystemHive, serviceName);
        }

        private INativeKey OpenPatchLinkageKey(string serviceName)
        {
            return OpenLinkageKey(patchKeyPrefixForSuperimpose, serviceName);
        }

        private INativeKey OpenLinkageKey(string keyPrefix, string serviceName)
        {
            return T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE,
                PathUtils.FullPath(keyPrefix, ServiceLinkageKeySuffix(serviceName)),
                Win32Defs.RegSAM.Read);
        }

        private INativeKey OpenPatchServicesKey()
        {
            return OpenServicesKey(patchKeyPrefixForSuperimpose);
        }
        
        private bool IsSystemHive(string path)
        {
            return path.EndsWith(Win32Defs.SYSTEM_HIVE_SUFFIX, StringComparison.OrdinalIgnoreCase);
        }

        private void CloneServiceLinkageKeysFromPatch()
        {
            using (INativeKey servicesKeys = OpenPatchServicesKey())
            {
                if (servicesKeys == null)
                {
                    return;
                }
                foreach (string service in servicesKeys.GetSubKeyNames())
                {
                    // Only services whose patch hive holds a Linkage subkey are cloned. The whole
                    // subtree is copied, not just the values.
                    if (!PatchHasLinkageKey(service))
                    {
                        continue;
                    }
                    CloneLinkageFromPatch(service);
                }
            }
        }

        private void CloneLinkageFromPatch(string serviceName)
        {
            string subkeyName = ServiceLinkageKeySuffix(serviceName);
            string src = PathUtils.FullPath(patchKeyPrefixForSuperimpose, subkeyName);
            string dst = PathUtils.FullPath(mergedKeyPrefixForSuperimpose, subkeyName);
            T.Self.CloneSubtree(src, dst);
        }

        private bool PatchHasLinkageKey(string service)
        {
            using (INativeKey exportKey = OpenPatchLinkageKey(service))
            {
                return exportKey != null;
            }
        }
    }
}
