using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.DesktopUtils;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;
using static Ralsalia.Desktop.Common.UtilityWrapper;
using Ralsalia.Desktop.Service;
using Ralsalia.Desktop.Tee;

namespace Ralsalia.Desktop.Shims
{
    /// <summary>
    /// Keeps the WBEM "Autorecover MOFs" list through layer and image merges, and recompiles those
    /// MOFs on the startup after an image merge.
    /// </summary>
    public class WmiRepositoryShim : IOnLayerRegistryDelta, IOnStartup, IOnBiRegistryMerge, IOnSuperimposeRegistryMerge
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(WmiRepositoryShim));

        public void OnLayerRegistryDelta(string logicalPath, string preKeyPrefix, string postKeyPrefix)
        {
            if (!IsSoftwareHive(logicalPath))
                return;

            // Only the software hive holds the CIMOM key. Other hives are ignored by every hook
            // here.
            T.Self.DeltaMultiString(
                preKeyPrefix,
                postKeyPrefix,
               @"Microsoft\WBEM\CIMOM",
               "Autorecover MOFs"
            );
        }

        public void OnStartup(IStartupReport startupReport)
        {
            bool needWbemRepositoryRestore = T.Self.GetVolatileConfiguration().GetBoolValue("NeedWbemRepositoryRestore", false);
            if (!needWbemRepositoryRestore)
                return;

            CompileMofs();
            // The flag is reset only after all MOFs were attempted. A quit signal stops the reset,
            // so the compile runs again on the next startup.
            SetNeedWbemRepositoryRestore("software", false);
        }

        private static void SetNeedWbemRepositoryRestore(string hivePrefix, bool val)
        {
            // Checked before writing, so a pending shutdown stops the flag from changing.
            T.Self.GetQuitEvent().CheckQuitEvent();
            T.Self.SetVolatileConfigurationBoolValue("NeedWbemRepositoryRestore", val, hivePrefix);
        }

        private static List<string> MofsToRecoverFromConfig()
        {
            string mofsList = T.Self.GetConfiguration().GetConfigString("mofsToRecover");
            // The config value is ';'-separated. Empty segments stay in the list and are later
            // dropped by the FileExists check.
            return new List<string>(mofsList.Split(';'));
        }

        private static List<string> ExpandedMofsToRecoverFromConfig()
        {
            return ExpandMacros(MofsToRecoverFromConfig());
        }

        private static List<string> ExpandedMofsToRecoverFromAutoRecover()
        {
            List<string> mofs = new List<string>();
            foreach (var mof in MofsToRecoverFromAutoRecover())
            {
                // Blank multi-string entries are skipped before environment-variable expansion.
                if (mof.Trim().Length == 0)
                {
                    logger.TraceFormat("Skipping white space mof ({0})", mof);
                    continue;
                }

                mofs.Add(T.Self.ExpandEnvironmentVariables(mof));
            }

            return mofs;
        }

        private static string[] MofsToRecoverFromAutoRecover()
        {
            string keyPath = PathUtils.FullPath("software", @"Microsoft\WBEM\CIMOM");
            using (INativeKey key = T.Self.OpenNativeKey(
                       Win32Defs.HKEY_LOCAL_MACHINE,
                       keyPath,
                       Win32Defs.RegSAM.AllAccess))
            {
                NativeRegistryValue value = key.GetValue("Autorecover MOFs");
                return value.AsMultiString();
            }
        }

        private static List<string> MofsToRecover()
        {
            List<string> mofs = ExpandedMofsToRecoverFromConfig();
            // Config entries come first, then the registry list. Duplicates are not removed, so a
            // MOF in both lists is compiled twice.
            mofs.AddRange(ExpandedMofsToRecoverFromAutoRecover());
            return mofs;
        }

        private static void CompileMofs()
        {
            logger.Debug("OnStartup, compiling MOFs");

            List<string> mofs = WmiRepositoryShim.MofsToRecover();
            logger.DebugFormat("Compiling the following mofs: {0}", string.Join(", ", mofs.ToArray()));
            IWin32FileSystem fileSystem = T.Self.GetWin32FileSystem();
            foreach (string mof in mofs)
            {
                // Missing files are skipped quietly, which also absorbs empty or unexpanded
                // entries.
                if (!fileSystem.FileExists(mof))
                    continue;

                T.Self.GetQuitEvent().CheckQuitEvent();
                SafeCompileMof(mof);
            }

            logger.Debug("OnStartup, finished compiling MOFs");
        }

        private static List<string> ExpandMacros(List<string> mofs)
        {
            IMacroExpander expander = T.Self.CreateMacroExpander();
            List<string> expandedMofs = new List<string>();
            foreach (string mof in mofs)
                expandedMofs.AddRange(expander.Expand(mof));
            return expandedMofs;
        }

        private static void SafeCompileMof(string mof)
        {
            try
            {
                logger.TraceFormat("Compiling MOF {0}", mof);
                T.Self.CompileMofFile(mof);
            }
            catch (UtilityWrapperException exception)
            {
                // A compile failure is only logged so the other MOFs still run, but a quit request
                // still takes priority.
                T.Self.GetQuitEvent().CheckQuitEvent();
                logger.WarnFormat("Error compiling MOF {0} ({1})", mof, exception.Message);
                logger.TraceFormat(exception.ToString());
            }
        }

        public void OnBiRegistryMerge(
            string logicalPath,
            string originalKeyPrefix,
            string patchKeyPrefix,
            string changesetKeyPrefix,
            string mergedKeyPrefix,
            string oldKeyPrefix,
            IManifestCatalog manifestCatalog)
        {
            if (!IsSoftwareHive(logicalPath))
                return;

            logger.Debug("OnBiRegistryMerge");
            T.Self.MergeMultiString(
                 originalKeyPrefix,
                 patchKeyPrefix,
                 changesetKeyPrefix,
                 mergedKeyPrefix,
                 oldKeyPrefix,
                 @"Microsoft\WBEM\CIMOM",
                 "Autorecover MOFs"
            );
            // The flag is written to the merged hive so the compile happens on the next boot of
            // the merged system.
            SetNeedWbemRepositoryRestore(mergedKeyPrefix, true);
        }

        public void OnSuperimposeRegistryMerge(
            string logicalPath,
            LayerSetContext layerSetContext,
            string patchKeyPrefix,
            string mergedKeyPrefix,
            IManifestCatalog manifestCatalog,
            ImageIdentifier imageIdentifier)
        {
            // Only layer removal needs its MOF entries taken off the merged list.
            if (layerSetContext != LayerSetContext.OldLayers)
                return;

            if (!IsSoftwareHive(logicalPath))
                return;

            logger.Debug("OnSuperImpose");
            T.Self.SuperimposeMultiString(
                mergedKeyPrefix,
                patchKeyPrefix,
                @"Microsoft\WBEM\CIMOM",
                "Autorecover MOFs"
            );
        }

        private static bool IsSoftwareHive(string logicalPath)
        {
            return logicalPath.EndsWith(@"\software", System.StringComparison.OrdinalIgnoreCase);
        }
    }
}
