/*
 * Gathers driver-store requests for an offline Windows image and hands them to an external utility
 * in one batch. Callers queue install, uninstall, publish and unpublish entries. Run then fills in
 * the bitness fields, copies the four queues into the DriverStorePackages object, serializes it to
 * driverstore.xml in the data directory and starts a DriverStoreUtil executable on that file. Two
 * path selectors share one bitness rule, so drvstore.dll and the downlevel directory added to PATH
 * are always chosen the same way.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Service;

namespace Ralsalia.Desktop.Shims
{
    public class OfflineDriverDrafter : IOfflineDriverDrafter
    {
        private readonly ILogger logger = LogFactory.GetLogger(typeof(OfflineDriverDrafter));

        /// <summary>
        /// Root object that gets serialized. The constructor stores the offline volume root here,
        /// and Run adds the bitness fields and the package arrays.
        /// </summary>
        private DriverStorePackages instructions;
        /// <summary>
        /// Queued requests are kept in call order and never cleared, so a second Run would send
        /// earlier entries again.
        /// </summary>
        private List<SingleDriverStorePackage> installInstructions;
        private List<SingleDriverStorePackage> uninstallInstructions;
        private List<SingleDriverStorePackage> publishInstructions;
        private List<SingleDriverStorePackage> unpublishInstructions;
        /// <summary>
        /// Supplies the merged software hive used for every bitness check and the
        /// FuturePathTranslator applied to future-system paths.
        /// </summary>
        private CommitParameters commitParameters;          
        /// <summary>
        /// One selector for the downlevel directory and one for drvstore.dll. Each holds a
        /// System32, a SysWOW64 and a local WinPE variant, so one decision method can serve both.
        /// </summary>
        private OfflineDriverStagingPathSelector downlevelPathSelector;
        private OfflineDriverStagingPathSelector drvStoreDllPathSelector;

        public OfflineDriverDrafter(string volumeRootPath, CommitParameters commitParameters)
        {
            instructions = new DriverStorePackages();
            instructions.OfflineImageAreaVolumePath = volumeRootPath;
            installInstructions = new List<SingleDriverStorePackage>();
            uninstallInstructions = new List<SingleDriverStorePackage>();
            publishInstructions = new List<SingleDriverStorePackage>();
            unpublishInstructions = new List<SingleDriverStorePackage>();

            drvStoreDllPathSelector = new OfflineDriverStagingPathSelector
            {
                GetFuturePathInSystem32 = GetFutureTranslatedSystem32DriverStoreDll,
                GetFuturePathInSysWow64 = GetFutureTranslatedSysWowDriverStoreDll,
                FallbackToLocalPath = GetLocalWinPeDriverStoreDll,
            };

            downlevelPathSelector = new OfflineDriverStagingPathSelector
            {
                GetFuturePathInSystem32 = GetFutureTranslatedSystem32DownlevelPath,
                GetFuturePathInSysWow64 = GetFutureTranslatedSysWow64DownlevelPath,
                FallbackToLocalPath = GetLocalWinPeDownlevelPath,
            };
            this.commitParameters = commitParameters;
        }

        /// <summary>
        /// Only queues the request; nothing reaches the driver store until Run.
        /// </summary>
        public void InstallDriverPackage(string infPath, bool isInbox)
        {
            installInstructions.Add(new SingleDriverStorePackage { IsInbox = isInbox, InfPath = infPath });
        }

        public void UninstallDriverPackage(string infPath, bool isInbox)
        {
            uninstallInstructions.Add(new SingleDriverStorePackage { IsInbox = isInbox, InfPath = infPath });
        }

        public void PublishInboxDriver(string infPath)
        {
            // Publish and unpublish entries carry only the INF path; IsInbox is left unset.
            publishInstructions.Add(new SingleDriverStorePackage { InfPath = infPath });
        }

        public void UnpublishInboxDriver(string infPath)
        {
            unpublishInstructions.Add(new SingleDriverStorePackage { InfPath = infPath });
        }

        /// <summary>
        /// Order matters. DriverStoreDllPath and IsFutureSystem64 must be set, and the queues
        /// copied, before the object is written to XML.
        /// </summary>
        public void Run()
        {
            AdjustBitnessParameters();
            BuildPackages();
            SerializeXmlAndRun();
        }

        private void SerializeXmlAndRun()
        {
            // Every Run writes to this same fixed file name in the data directory.
            var xmlPath = PathUtils.FullPath(T.Self.GetPathLore().GetPath(SpecialPath.DataDir), "driverstore.xml");
            T.Self.XmlSerializeObject(instructions, xmlPath);
            T.Self.LogFile(typeof(OfflineDriverDrafter).Name, xmlPath, "driverstore.xml");
            RunDriverStoreUtil(xmlPath);
        }

        private void RunDriverStoreUtil(string xmlPath)
        {
            var exePath = GetAppropriateDriverStoreUtilPath();
            // Quoted so that a data directory containing spaces stays a single argument.
            var quotedPath = string.Format("\"{0}\"", xmlPath);
            var exitCode = -1;

            logger.DebugFormat("Executing {0} {1}", exePath, quotedPath);

            var startInfo = new ProcessStartInfo();
            startInfo.FileName = exePath;
            startInfo.Arguments = quotedPath;
            // EnvironmentVariables only takes effect on the child when UseShellExecute is false.
            startInfo.UseShellExecute = false;
            var env = startInfo.EnvironmentVariables;
            // Changes only the child's copy of PATH. The appended directory follows the same WinPE
            // or 32-bit rule as DriverStoreDllPath.
            env["PATH"] = env["PATH"] + ";" + FutureDownlevelPath();

            logger.TraceFormat("PATH env variable: {0}", startInfo.EnvironmentVariables["PATH"]);

            // The configured integer is read as seconds.
            var timeout = T.Self.GetConfiguration().GetConfigInt("driverStoreUtilTimeoutInSeconds");
            var timeoutOccurred = T.Self.ExecuteTillQuit(startInfo, TimeSpan.FromSeconds(timeout), out exitCode);

            LogResult(exePath, quotedPath, exitCode, timeoutOccurred);
        }

        /// <summary>
        /// In WinPE the utility matching WinPE's bitness runs, so the DLL and downlevel paths use
        /// the same-bitness selector there. Elsewhere the 32-bit utility runs and they use the
        /// 32-bit selector.
        /// </summary>
        private string GetAppropriateDriverStoreUtilPath()
        {
            if (IsWinPe())
            {
                return DriverStoreUtilSameBitnessAsWinPe();
            }
            return DriverStoreUtil32Bit();
        }

        private string DriverStoreUtil32Bit()
        {
            return GetExePathInMirageDir("Ralsalia.Desktop.DriverStoreUtil32.exe");
        }

        private string DriverStoreUtilSameBitnessAsWinPe()
        {
            return GetExePathInMirageDir("Ralsalia.Desktop.DriverStoreUtil.exe");
        }

        /// <summary>
        /// Only a finished run with exit code 0 is logged at debug level. A timeout or any nonzero
        /// code becomes a warning, and nothing is thrown either way.
        /// </summary>
        private void LogResult(string utilPath, string quotedXmlPath, int exitCode, bool timeoutOccurred)
        {
            if (!timeoutOccurred && exitCode == 0)
            {
                logger.DebugFormat("{0} {1} returned with status {2} (timeout? {3})", utilPath, quotedXmlPath, exitCode, timeoutOccurred);
                return;
            }

            logger.WarnFormat("{0} {1} returned with status {2} (timeout? {3}) - possibly due to bug 1237508", utilPath, quotedXmlPath, exitCode, timeoutOccurred);
        }

        /// <summary>
        /// Path for a 32-bit consumer: SysWOW64 when the future hive is 64-bit, System32 when it is
        /// 32-bit.
        /// </summary>
        private string GetFuture32BitPath(OfflineDriverStagingPathSelector pathSelector)
        {
            var parametersAre64Bit = T.Self.Is64BitHive(commitParameters.LoadedMergedSoftwareHive);
            if (parametersAre64Bit)
            {
                return pathSelector.GetFuturePathInSysWow64();
            }

            return pathSelector.GetFuturePathInSystem32();
        }

        /// <summary>
        /// Three cases by future and WinPE bitness. Equal bitness gives System32, and future 64 on
        /// WinPE 32 gives SysWOW64. Future 32 on WinPE 64 fails both checks and falls back to
        /// WinPE's own system directory, untranslated.
        /// </summary>
        private string GetFuturePathSameBittnessAsWinPe(OfflineDriverStagingPathSelector pathSelector)
        {
            if (SameBittness())
            {
                return pathSelector.GetFuturePathInSystem32();
            }
            
            if (BitnessUpgrade())
            {
                return pathSelector.GetFuturePathInSysWow64();
            }

            return pathSelector.FallbackToLocalPath();
        }

        private bool BitnessUpgrade()
        {
            var parametersAre64Bit = T.Self.Is64BitHive(commitParameters.LoadedMergedSoftwareHive);
            // Compares the future hive with the literal "software" hive; both helpers reread both
            // hives on every call.
            var winPeIs64Bit = T.Self.Is64BitHive("software");
            return parametersAre64Bit && !winPeIs64Bit;
        }

        private bool SameBittness()
        {
            var parametersAre64Bit = T.Self.Is64BitHive(commitParameters.LoadedMergedSoftwareHive);
            var winPeIs64Bit = T.Self.Is64BitHive("software");
            return parametersAre64Bit == winPeIs64Bit;
        }

        private string FutureDownlevelPath()
        {
            if (IsWinPe())
            {
                return GetFuturePathSameBittnessAsWinPe(downlevelPathSelector);
            }
            return GetFuture32BitPath(downlevelPathSelector);
        }

        private string GetFutureTranslatedSystem32DownlevelPath()
        {
            var system32 = T.Self.GetFutureSystem().SystemDirectory;
            var downlevel = PathUtils.FullPath(system32, "downlevel");
            // Built from the future system directory and passed through FuturePathTranslator, as
            // every future-system path here is; only the local WinPE variants skip translation.
            return commitParameters.FuturePathTranslator.TranslatePath(downlevel);
        }

        private string GetFutureTranslatedSysWow64DownlevelPath()
        {
            var downlevel = PathUtils.FullPath(T.Self.GetFutureSystem().WindowsDirectory, @"\syswow64", "downlevel");
            return commitParameters.FuturePathTranslator.TranslatePath(downlevel);   
        }

        /// <summary>
        /// Static because it needs only the current system directory, with no future-system or
        /// translation step.
        /// </summary>
        private static string GetLocalWinPeDownlevelPath()
        {
            var sys32 = T.Self.GetPathLore().GetPath(SpecialPath.SystemDir);
            return PathUtils.FullPath(sys32, "downlevel");
        }

        private string GetExePathInMirageDir(string exeName)
        {
            // Helper executables are looked up in the directory of the running executable.
            var mirageDir = PathUtils.DirName(T.Self.MyExecutablePath());
            return PathUtils.FullPath(mirageDir, exeName);
        }

        private void BuildPackages()
        {
            // Snapshots the queues into arrays; requests added after this point are not in this
            // Run's XML.
            instructions.InstallPackages = installInstructions.ToArray();
            instructions.UninstallPackages = uninstallInstructions.ToArray();
            instructions.PublishPackages = publishInstructions.ToArray();
            instructions.UnpublishPackages = unpublishInstructions.ToArray();
        }

        private void AdjustBitnessParameters()
        {
            // Written to the XML whichever path the utility ends up using.
            instructions.IsFutureSystem64 = T.Self.Is64BitHive(commitParameters.LoadedMergedSoftwareHive);
            if (IsWinPe())
            {
                instructions.DriverStoreDllPath = GetFuturePathSameBittnessAsWinPe(drvStoreDllPathSelector);
                return;
            }

            instructions.DriverStoreDllPath = GetFuture32BitPath(drvStoreDllPathSelector);
        }

        private string GetLocalWinPeDriverStoreDll()
        {
            var sys32 = T.Self.GetPathLore().GetPath(SpecialPath.SystemDir);
            return PathUtils.FullPath(sys32, "drvstore.dll");
        }

        private bool IsWinPe()
        {
            return T.Self.GetSpecificOsVersion() == OSVersion.WinPe;
        }

        private string GetFutureTranslatedSysWowDriverStoreDll()
        {
            var syswow64 = PathUtils.FullPath(T.Self.GetFutureSystem().WindowsDirectory, @"\syswow64");
            var candidate = PathUtils.FullPath(syswow64, "drvstore.dll");
            return commitParameters.FuturePathTranslator.TranslatePath(candidate);
        }

        private string GetFutureTranslatedSystem32DriverStoreDll()
        {
            var system32 = T.Self.GetFutureSystem().SystemDirectory;
            var candidate = PathUtils.FullPath(system32, "drvstore.dll");
            return commitParameters.FuturePathTranslator.TranslatePath(candidate);
        }

        /// <summary>
        /// Three path producers bundled so the bitness rule is written once for both drvstore.dll
        /// and the downlevel directory. The delegates are invoked lazily, so only the chosen one
        /// runs.
        /// </summary>
        private class OfflineDriverStagingPathSelector
        {
            public Func<string> GetFuturePathInSystem32 { get; set; }
            public Func<string> GetFuturePathInSysWow64 { get; set; }
            public Func<string> FallbackToLocalPath { get; set; }
        }
    }
}
