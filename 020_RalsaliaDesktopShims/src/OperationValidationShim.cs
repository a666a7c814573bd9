using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Resources;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Service;
using Ralsalia.Desktop.Tee;

namespace Ralsalia.Desktop.Shims
{
    public class OperationValidationShim : IOnSuperimposeRegistryMerge, IOnPreCommit
    {
        /**
        <summary>
        	Goal: If we are doing a migration we will remember for each layer in newLayers what its OS is.
        	We will use this information later on to validate that we are indeed doing legal migration.
        </summary>
        */

        private CommitParameters commitParameters;

        // Current / local OS - software hive
        private OSVersion local;

        // Merged / virtual OS - software hive
        private OSVersion merged;

        // Merged / virtual OS - system hive
        private OSVersion mergedSpecific;

        // Original image OS - software hive
        private OSVersion orig;

        /**
        <summary>
        	Used to remember each layer's operating system version.
        	Used in migration to make sure we do not have a mix of wow6432node/non-wow6432node
        	and/or also to check that the destination image match at least one of the image's layers.
        </summary>
        */

        public static void RememberOsVersion(ImageIdentifier identifier, OSVersion version)
        {
            // Overwrites any earlier entry for the same layer, so the last hive merge seen for a
            // layer decides its recorded version.
            osVersions[identifier] = version;
        }

        public static OSVersion GetOsVersion(ImageIdentifier identifier)
        {
            // Throws KeyNotFoundException for a layer whose software hive merge was never seen,
            // such as a layer with no software hive.
            return osVersions[identifier];
        }

        public void OnSuperimposeRegistryMerge(string logicalPath, LayerSetContext layerSetContext, 
            string patchKeyPrefix, string mergedKeyPrefix, IManifestCatalog manifestCatalog, ImageIdentifier imageIdentifier)
        {
            // Only layer sets other than OldLayers count as application layers; the old layers
            // are not recorded.
            bool isAppLayer = layerSetContext != LayerSetContext.OldLayers;

            if (!isAppLayer)
            {
                return;
            }

            if (!IsSoftwareHive(logicalPath))
            {
                return;
            }

            OSVersion operatingSystemVersion = T.Self.GetOsFamilyVersion(patchKeyPrefix);
            T.Self.RememberOsVersionForOperationValidation(imageIdentifier, operatingSystemVersion);
        }

        private static bool IsSoftwareHive(string path)
        {
            // Matches on the path suffix regardless of case, so "...\SOFTWARE" counts as well.
            return path.EndsWith(@"\software", System.StringComparison.OrdinalIgnoreCase);
        }

        public void OnPreCommit(CommitParameters commitParameters)
        {
            Initialize(commitParameters);
            Go();
        }

        /**
        <summary>
        	Between the OS versions of the layers we are applying to being applied to the image and the local OS.
        	Two checks are being done:
        		(1) Local OS == Merged OS (which is 'current') OS of the image).
        		(2) Assert all layers (which are being applied together with the refernce machine) are of the same bitness.
        </summary>
        */

        private void Initialize(CommitParameters commitParameters)
        {
            this.commitParameters = commitParameters;

            // "software" with no prefix reads the live hive of the running system, which stands
            // for the local OS.
            local = T.Self.GetOsFamilyVersion("software");
            merged = T.Self.GetOsFamilyVersion(commitParameters.LoadedMergedSoftwareHive);
            mergedSpecific = T.Self.GetSpecificOsVersion(commitParameters.LoadedMergedSoftwareHive, commitParameters.LoadedMergedSystemHive);
            
            // The original image hive is read only for Rebase; for every other operation orig is
            // left at its default and must not be compared.
            if (!NeedOldHive(commitParameters.Operation))
            {
                return;
            }

            orig = T.Self.GetOsFamilyVersion(commitParameters.LoadedOrigSoftwareHive);
        }

        private bool NeedOldHive(CommitOperation operation)
        {
            return operation == CommitOperation.Rebase;
        }

        private void Go()
        {
            // Operations without a case here pass without any OS check.
            switch (commitParameters.Operation)
            {
                case CommitOperation.DownloadImage:
                    ValidateDownloadImage();
                    break;

                case CommitOperation.Restore:
                    ValidateRestore();
                    break;

                case CommitOperation.RestoreUserData:
                    ValidateRestoreUserData();
                    break;

                case CommitOperation.Rebase:
                    ValidateRebase();
                    break;

                case CommitOperation.Migration:
                    ValidateMigration();
                    break;
            }
        }

        private void ValidateDownloadImage()
        {
            // Exception: a Win 8.1 image on a Win 8 machine of the same bitness skips both the
            // base check and the layer checks.
            if (IsWin81OnWin8SameBitness())
            {
                return;
            }

            // download base image validation
            if (local != merged)
            {
                ReportError(DesktopMessageCode.OPERATION_VALIDATION_BASEIMAGE_DESC, merged, local);
            }

            // download new layer validation	
            ValidateLayers(DesktopMessageCode.OPERATION_VALIDATION_BASEIMAGE_LAYER_MISMATCH_DESC);
        }

        private bool IsWin81OnWin8SameBitness()
        {
            // Bitness must match first; a 64-bit 8.1 image on a 32-bit Win 8 machine still goes
            // through the full checks.
            bool sameBitness = OsVersionUtils.IsOs64Bit(merged) == OsVersionUtils.IsOs64Bit(local);

            if (!sameBitness)
            {
                return false;
            }

            return OsVersionUtils.IsWin81AnyBitness(merged) && OsVersionUtils.IsWin80AnyBitness(local);
        }

        private void ValidateRestore()
        {
            // An XP machine can restore only an XP image. This is checked before the system-only
            // test so it applies to every container.
            if (local == OSVersion.XP && merged != OSVersion.XP)
            {
                ReportError(DesktopMessageCode.OPERATION_VALIDATION_RESTORE_DESC, merged, local);
                return;
            }

            // For other local OS versions, the OS must match only when the container needs a
            // system-only restore.
            if (!ContainerLore.SystemOnlyRestoreNeeded(T.Self.GetContainer()))
            {
                return;
            }

            if (local != merged)
            {
                ReportError(DesktopMessageCode.OPERATION_VALIDATION_RESTORE_DESC, merged, local);
            }
        }

        private void ValidateRestoreUserData()
        {
            // User data is never restored on an XP machine, even when the image is XP too.
            if (local == OSVersion.XP)
            {
                ReportError(DesktopMessageCode.OPERATION_VALIDATION_RESTOREUSERDATA_DESC, merged, local);
                return;
            }

            if (local == merged)
            {
                return;
            }

            // Accepted pairs where local and image differ: a Wow6432 machine taking the NonWow6432
            // image of the same family, and older images on Win 7 or Win 8.
            if (local == OSVersion.Win7x64 && merged == OSVersion.Win7)
            {
                return;
            }

            if (local == OSVersion.Win10x64 && merged == OSVersion.Win10)
            {
                return;
            }

            if (local == OSVersion.Win8_1x64 && merged == OSVersion.Win8_1)
            {
                return;
            }

            if (local == OSVersion.Win7 && merged == OSVersion.XP)
            {
                return;
            }

            if (local == OSVersion.Win8_0 && merged == OSVersion.XP)
            {
                return;
            }

            if (local == OSVersion.Win8_0 && merged == OSVersion.Win7)
            {
                return;
            }

            // With XP already excluded and local == merged handled above, this test cannot pass;
            // every pair not listed falls through to the error.
            if (local != OSVersion.XP && merged == local)
            {
                return;
            }

            ReportError(DesktopMessageCode.OPERATION_VALIDATION_RESTOREUSERDATA_DESC, merged, local);
        }

        private void ValidateRebase()
        {
            if (local == OSVersion.XP && merged != OSVersion.XP)
            {
                ReportError(DesktopMessageCode.OPERATION_VALIDATION_REBASE_MERGED_ON_TARGET_DESC, merged, local);
                return;
            }

            // rebase image validation
            if (merged != orig)
            {
                ReportError(DesktopMessageCode.OPERATION_VALIDATION_REBASE_BASEIMAGE_ON_CVD_DESC, merged, orig);
            }

            // rebase new layer validation
            ValidateLayers(DesktopMessageCode.OPERATION_VALIDATION_REBASE_LAYER_MISMATCH_DESC);
        }

        private void ValidateMigration()
        {

            // Migrating to an XP image is refused unless the local machine is XP as well; both
            // tests read the system-hive-specific version.
            if (IsFutureNonEmbeddedXp() && !IsXpToXp())
            {
                ReportError(DesktopMessageCode.OPERATION_VALIDATION_MIGRATION_BASEIMAGE_DESC, mergedSpecific);
            }

            ValidateLayers(DesktopMessageCode.OPERATION_VALIDATION_BASEIMAGE_LAYER_MISMATCH_DESC);
        }

        private bool IsXpToXp()
        {
            return mergedSpecific == OSVersion.XP && local == OSVersion.XP;
        }

        private bool IsFutureNonEmbeddedXp()
        {
            return mergedSpecific == OSVersion.XP;
        }
        
        private void ValidateLayers(DesktopMessageCode code)
        {
            foreach (IImageIngredients layer in commitParameters.ManifestCatalog.ImageIngredients.NewLayers)
            {
                ValidateLayer(code, layer.Identifier);
            }
        }

        private void ValidateLayer(DesktopMessageCode code, ImageIdentifier layerId)
        {
            // Relies on an earlier software hive merge having recorded this layer; otherwise the
            // lookup throws.
            OSVersion operatingSystemVersion = T.Self.GetOsVersionForOperationValidation(layerId);

            if (operatingSystemVersion != merged)
            {
                ReportError(code, merged, operatingSystemVersion, layerId);
            }
        }

        private void ReportError(DesktopMessageCode code, OSVersion v1)
        {
            string message = EventCode.GetDesktopMessage((long)code);
            // Every check is filed under FAILED_TO_VALIDATE_OPERATION, and the specific code only chooses
            // the message text. Errors are collected, so one commit can report several of them.
            commitParameters.Report.ReportError(DesktopMessageCode.FAILED_TO_VALIDATE_OPERATION, string.Format(message, v1));
        }

        private void ReportError(DesktopMessageCode code, OSVersion v1, OSVersion v2)
        {
            string message = EventCode.GetDesktopMessage((long)code);
            commitParameters.Report.ReportError(DesktopMessageCode.FAILED_TO_VALIDATE_OPERATION, string.Format(message, v1, v2));
        }

        private void ReportError(DesktopMessageCode code, OSVersion v1, OSVersion v2, ImageIdentifier id)
        {
            string message = EventCode.GetDesktopMessage((long)code);
            commitParameters.Report.ReportError(DesktopMessageCode.FAILED_TO_VALIDATE_OPERATION, string.Format(message, v1, v2, id));
        }

        private static readonly ILogger logger = LogFactory.GetLogger(typeof(OperationValidationShim));
        /// <summary>
        /// Static, so versions recorded during hive merges survive until the pre-commit shim
        /// instance reads them. Entries are never removed.
        /// </summary>
        private static Dictionary<ImageIdentifier, OSVersion> osVersions = new Dictionary<ImageIdentifier, OSVersion>();
    }
}
