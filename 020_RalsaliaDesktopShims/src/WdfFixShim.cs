/*
 * During image operations, marks the Wdf01005 uninstall entry in the merged software hive as a
 * system component. It does so only when the future system's drivers\wdf01000.sys exists and the
 * upper half of its version equals a fixed value. OnPreCommit returns early for other operations.
 * Initialize stores the merged software hive and the driver path translated through the commit's
 * future path translator. Go checks the file before writing the value.
 */
using Ralsalia.Desktop.Service;
using Ralsalia.Desktop.Tee;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Shims
{
    public class WdfFixShim : IOnPreCommit
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(WdfFixShim));

        private string loadedMergedSoftwareHive;
        private string translatedWdfDriverPath;

        public void OnPreCommit(CommitParameters commitParameters)
        {
            if (!commitParameters.IsImageOperation())
            {
                logger.TraceFormat("Not image operation, doing nothing.");
                return;
            }

            Initialize(commitParameters);
            Go();
        }

        private void Initialize(CommitParameters commitParameters)
        {
            this.loadedMergedSoftwareHive = commitParameters.LoadedMergedSoftwareHive;
            // The future system path goes through the translator, so both file checks read the
            // translated location.
            this.translatedWdfDriverPath = TranslateWdfDriverPath(commitParameters.FuturePathTranslator);
        }

        private void Go()
        {
            if (ShouldFix())
            {
                Fix();
            }
        }

        private void Fix()
        {
            logger.Debug("Fixing WDF...");

            string programsAndFeaturesKey = PathUtils.FullPath(new[] { loadedMergedSoftwareHive, @"\Microsoft\Windows\CurrentVersion\Uninstall", "Wdf01005" });
            using (INativeKey key = T.Self.CreateNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, programsAndFeaturesKey, Win32Defs.RegSAM.AllAccess))
            {
                // Creates the Uninstall subkey when absent and sets SystemComponent to DWORD 1,
                // overwriting any existing value.
                key.SetValue(NativeRegistryValue.FromDword("SystemComponent", 1));
            }

            logger.DebugFormat("Successfully created registry key {0}", programsAndFeaturesKey);
        }

        private bool ShouldFix()
        {
            // The && short-circuits, so the version is read only when the file exists.
            return WdfDriverExists() && CorrectWdfDriverVersion();
        }

        private bool CorrectWdfDriverVersion()
        {
            const uint WantedVersion = 0x00010005;
            // GetFileVersion returns 64 bits; shifting right by 32 keeps the upper half, and only
            // that half is compared with WantedVersion.
            uint driverVersion = (uint)(T.Self.GetFileVersion(translatedWdfDriverPath) >> 32);
            logger.DebugFormat("WDF driver version is {0}", driverVersion);
            return driverVersion == WantedVersion;
        }

        private bool WdfDriverExists()
        {
            IWin32FileSystem fs = T.Self.GetWin32FileSystem();
            bool ret = fs.FileExists(translatedWdfDriverPath);
            logger.DebugFormat("WDF driver ({0}) exists? {1}", translatedWdfDriverPath, ret);
            return ret;
        }

        private string TranslateWdfDriverPath(IPathTranslator pathTranslator)
        {
            const string wdfDriverPath = @"drivers\wdf01000.sys";
            string future = T.Self.GetFutureSystem().SystemDirectory;
            string futureWdfDriverPath = PathUtils.FullPath(future, wdfDriverPath);

            return pathTranslator.TranslatePath(futureWdfDriverPath);
        }
    }
}
