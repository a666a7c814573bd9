/*
 * Rewrites a merged software registry hive and queues file moves so that, after a reboot into a
 * target system, the credential provider and shell extension COM registrations point at the
 * target's Program Files. It also puts the native driver and pivot executable in the target's
 * system directory. Pickle builds an instance and runs Go, which patches both registrations every
 * time and then stops if the local and target systems share bitness and system directory.
 * Otherwise Go picks the x64 or x86 native folder and copies both natives into the ephemeral
 * directory. It then queues after-boot moves through the commit parameters' pivot drafter, with
 * the running Pivot.exe's eviction queued first.
 */
using System;
using Microsoft.Win32;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Service;
using Ralsalia.Desktop.Tee;

namespace Ralsalia.Desktop.Shims
{
    public class MirageNativesPickler
    {
        static readonly ILogger logger = LogFactory.GetLogger(typeof(MirageNativesPickler));


        private CommitParameters commitParameters;
        /// <summary>
        /// Folder holding the bitness-specific natives; it is set only by SetupPath and is null
        /// before that, so StageNatives and PickleNatives must run after it.
        /// </summary>
        private string nativesPath;


        public static void Pickle(CommitParameters commitParameters)
        {
            new MirageNativesPickler(commitParameters).Go();
        }

        /// <summary>
        /// Resolved from T.Self when the instance is built, because field initializers run before
        /// the constructor body.
        /// </summary>
        IWin32FileSystem win32FileSystem = T.Self.GetWin32FileSystem();
        IPathLore pathLore = T.Self.GetPathLore();
        IFutureSystem futureSystem = T.Self.GetFutureSystem();

        MirageNativesPickler(CommitParameters parameters)
        {
            commitParameters = parameters;
        }


        void Go()
        {
            // Bitness of the running system's own software hive compared with the merged hive the
            // target system will boot with.
            var localIs64 = T.Self.Is64BitHive("software");
            var futureIs64 = T.Self.Is64BitHive(commitParameters.LoadedMergedSoftwareHive);

            // Registry patching runs before the early return below, so it happens even when no
            // native files need moving.
            SafeCloneAndFixCredentialProvider(commitParameters.LoadedMergedSoftwareHive, futureIs64);
            try
            {
                // If OpenNativeKey yields null for a missing CLSID key, SetValue throws
                // NullReferenceException; catching it here lets the rest of Go still run.
                FixShellExtensionPath(commitParameters.LoadedMergedSoftwareHive, futureIs64);
            }
            catch (NullReferenceException ex)
            {
                logger.Debug("Some of the shell extensions weren't found. This might be expected.", ex);
            }

            // Example: both sides 64-bit and both system directories equal to C:\Windows\System32
            // apart from letter case means nothing is staged or queued.
            if (localIs64 == futureIs64 && SameSystemDir())
            {
                logger.DebugFormat("Same bitness and same system dir, doing nothing.");
                return;
            }

            logger.TraceFormat("Need to pickle natives (local system: {0} future system: {1} local 64: {2} future 64: {3}",
                pathLore.GetPath(SpecialPath.SystemDir), futureSystem.SystemDirectory, localIs64, futureIs64);


            SetupPath(futureIs64);
            StageNatives();
            PickleNatives();
        }

        private void SafeCloneAndFixCredentialProvider(string loadedMergedSoftwareHive, bool futureIs64)
        {
            try
            {
                CloneAndFixCredentialProvider(loadedMergedSoftwareHive, futureIs64);
            }
            catch (Exception ex)
            {
                logger.WarnFormat("CloneAndFixCredentialProvider failed: {0}", ex.Message);
            }
        }

        private void CloneAndFixCredentialProvider(string loadedMergedSoftwareHive, bool futureIs64)
        {
            // The merged hive's key is deleted before cloning, so none of its old values survive;
            // the copy then comes whole from the local software hive.
            string dest = PathUtils.FullPath(loadedMergedSoftwareHive, "\\Classes\\CLSID\\{BA835B15-9E2B-4829-989F-C5A457560458}");
            T.Self.NukeRegistryKey(dest);
            string source = PathUtils.FullPath("software", "\\Classes\\CLSID\\{BA835B15-9E2B-4829-989F-C5A457560458}");
            T.Self.CloneSubtree(source, dest);

            // The DLL path follows the target's bitness, e.g. a 32-bit target gives
            // Ralsalia\Mirage Service\x86\Ralsalia.Desktop.CredentialProvider.dll under the
            // target's Program Files.
            string bitnessFolder = futureIs64 ? "x64" : "x86";
            string dllPath = PathUtils.FullPath(futureSystem.ProgramFilesPath, "Ralsalia\\Mirage Service", bitnessFolder, "Ralsalia.Desktop.CredentialProvider.dll");

            string inprocPath = PathUtils.FullPath(loadedMergedSoftwareHive, "\\Classes\\CLSID\\{BA835B15-9E2B-4829-989F-C5A457560458}\\InProcServer32");
            using (INativeKey inprocServer = T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, inprocPath, Win32Defs.RegSAM.AllAccess))
            {
                logger.DebugFormat("Setting credential provider path after boot: {0}", dllPath);
                // An empty value name writes the key's default value, which is where
                // InProcServer32 holds the DLL path.
                inprocServer.SetValue(NativeRegistryValue.FromString("", dllPath));
            }
        }

        private void FixShellExtensionPath(string loadedSoftwareHive, bool futureIs64)
        {
            string bitnessFolder = futureIs64 ? "x64" : "x86";
            string dllPath = PathUtils.FullPath(futureSystem.ProgramFilesPath, "Ralsalia\\Mirage Service", bitnessFolder, "Ralsalia.Desktop.ShellEx.dll");

            string inprocPath = PathUtils.FullPath(loadedSoftwareHive, "\\Classes\\CLSID\\{6471fc45-6445-42a3-8468-41ca8b0f7523}\\InProcServer32");
            using (INativeKey inprocServer = T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, inprocPath, Win32Defs.RegSAM.AllAccess))
            {
                logger.DebugFormat("Setting ShellEx path after boot: {0}", dllPath);
                inprocServer.SetValue(NativeRegistryValue.FromString("", dllPath));
            }
        }

        private bool SameSystemDir()
        {
            return String.Compare(pathLore.GetPath(SpecialPath.SystemDir), futureSystem.SystemDirectory, StringComparison.OrdinalIgnoreCase) == 0;
        }

        void SetupPath(bool futureIs64)
        {
            string privateBitness = futureIs64 ? "x64" : "x86";
            // The natives are taken from the running program's own directory, not from the target
            // system.
            nativesPath = PathUtils.FullPath(pathLore.GetPath(SpecialPath.ProgramDir), privateBitness);
        }

        void StageNatives()
        {
            StageNative("Mirage.sys");
            StageNative("Pivot.exe");
        }

        void StageNative(string fileName)
        {
            string source = PathUtils.FullPath(nativesPath, fileName);
            string target = PathUtils.FullPath(pathLore.GetPath(SpecialPath.EphemeralPath), fileName);
            logger.DebugFormat("Cloning {0} -> {1}", source, target);
            // Staging copies rather than moves, so the program directory keeps its own natives.
            win32FileSystem.CopyFileContent(source, target, true);
        }

        void PickleNatives()
        {
            // Queued before the new natives, so the drafter receives the running Pivot.exe's
            // eviction first.
            EvictCurrentPivot();
            // Mirage.sys goes to the drivers subfolder of the target system directory, Pivot.exe
            // to that directory itself.
            PickleNative("Mirage.sys", PathUtils.FullPath(futureSystem.SystemDirectory, "drivers"));
            PickleNative("Pivot.exe", futureSystem.SystemDirectory);
        }

        void EvictCurrentPivot()
        {
            string source = PathUtils.FullPath(pathLore.GetPath(SpecialPath.SystemDir), "Pivot.exe");
            string target = PathUtils.FullPath(pathLore.GetPath(SpecialPath.EvictionDir), "Pivot.exe");
            logger.DebugFormat("Evicting pivot after boot: {0} -> {1}", source, target);
            commitParameters.PivotDrafter.MoveFileAfterBoot(source, target);

        }


        void PickleNative(string fileName, string targetDir)
        {
            // The source is the staged copy made by StageNative, so StageNatives must have run
            // before this.
            string source = PathUtils.FullPath(pathLore.GetPath(SpecialPath.EphemeralPath), fileName);
            string target = PathUtils.FullPath(targetDir, fileName);
            logger.DebugFormat("Pickling native after boot: {0} -> {1}", source, target);
            commitParameters.PivotDrafter.MoveFileAfterBoot(source, target);
        }

    }
}
