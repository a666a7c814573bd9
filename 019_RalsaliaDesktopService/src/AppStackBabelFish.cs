/*
 * Converts an app stack directory into a capture layer in two steps. First it builds software,
 * system and default registry hive files under SVROOT\windows\system32\config from the stack's
 * snapvol.dat hive. Then it scans SVROOT as volume c: and produces a streaming manifest plus a
 * hard link store. Translate must run before the public properties are read, because
 * LayerManifest, LayerHardLinkStore, FileOpener and OriginalVssSnapshot are only set by the second
 * step. That step installs a fake snapshot over SVROOT as the VSS replacement and exposes the
 * previous one through OriginalVssSnapshot; nothing here puts it back.
 */
using System;
using Ralsalia.Common;
using Ralsalia.Common.DesktopUtils;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Service
{
    class AppStackBabelFish
    {
        /// <summary>
        /// Value paths relative to the software hive root. CloneValue treats the last segment as
        /// the value name and the rest as the key, and each entry is copied into the cloned
        /// software hive after the merge.
        /// </summary>
        private static readonly string[] SoftwareValuesToEnforce =
            {
                //http://support.microsoft.com/kb/197571
                @"Microsoft\Windows NT\CurrentVersion\Windows\AppInit_Dlls",
                //http://support.microsoft.com/kb/827363
                @"Microsoft\Windows NT\CurrentVersion\CurrentVersion",
                @"Microsoft\Windows NT\CurrentVersion\BuildLabEx",
            };

        /// <summary>
        /// Keys relative to the software hive root that are created in the cloned software hive
        /// after the merge.
        /// </summary>
        private static readonly string[] SoftwareKeysToEnforce =
            {
                //Open With on non associated document types
                @"Classes\*",
                //MSI.exe Slow Startup Issue
                @"Classes\Installer\Features",
            };

        /// <summary>
        /// Value paths relative to the system hive root, split and copied the same way as
        /// SoftwareValuesToEnforce, but into the cloned system hive.
        /// </summary>
        private static readonly string[] SystemValuesToEnforce =
            {
                //http://support.microsoft.com/kb/280040
                @"ControlSet001\Control\Lsa\Authentication Packages",
                @"ControlSet001\Control\Lsa\Notification Packages",
                @"ControlSet001\Control\Lsa\Security Packages",
                @"ControlSet001\Control\Session Manager\Environment\Path",
                @"Select\Default",
            };

        private string appStackDir;
        private IMacroExpander expander;
        private readonly ILogger logger = LogFactory.GetLogger(typeof(AppStackBabelFish));

        public AppStackBabelFish(string appStackDir, IMacroExpander expander)
        {
            this.expander = expander;
            this.appStackDir = appStackDir;
        }

        public HardLinkStore LayerHardLinkStore { get; set; }

        public IStreamingManifest LayerManifest { get; set; }

        public IFileOpener FileOpener { get; private set; }

        public IVssSnapshot OriginalVssSnapshot { get; private set; }

        /// <summary>
        /// The hives are built first so that their files already exist inside SVROOT when the
        /// manifest step scans that directory.
        /// </summary>
        public void Translate()
        {
            CreateRegistryHives();
            CreateManifestAndHardLinkStore();
        }

        private void CreateRegistryHives()
        {
            string snapVolDotDat = PathUtils.FullPath(appStackDir, "snapvol.dat");

            string softwareHive = HivePathInSvRoot("software");
            string systemHive = HivePathInSvRoot("system");
            string defaultHive = HivePathInSvRoot("default");//Won't be produced. We'll just create an empty hive

            IWin32FileSystem fs = T.Self.GetWin32FileSystem();
            // HivePathInSvRoot("") yields the config directory itself, which has to exist before
            // any hive file is written there. Old hive files are then deleted so that each run
            // rebuilds them from scratch.
            fs.CreateDirectory(HivePathInSvRoot(""));
            fs.SafeDeleteFile(defaultHive);
            fs.SafeDeleteFile(softwareHive);
            fs.SafeDeleteFile(systemHive);

            logger.DebugFormat("Creating empty default hive");
            // The default hive is only created empty. It is never cloned from snapvol.dat and gets
            // no enforced entries.
            T.Self.CreateEmptyRegistryHive(defaultHive);

            const string svHiveKeyName = "SnapvolHiveForMirageCapture";
            // The snapvol hive stays loaded under a fixed key name for the whole block, so both
            // clones can read its MACHINE\SOFTWARE and MACHINE\SYSTEM subkeys under
            // HKEY_LOCAL_MACHINE.
            using (ILoadedHive loadedSnapvolHive = T.Self.CreateLoadedHive(svHiveKeyName, snapVolDotDat))
            {
                CloneHive(softwareHive, svHiveKeyName, @"MACHINE\SOFTWARE");

                CloneHive(systemHive, svHiveKeyName, @"MACHINE\SYSTEM");
            }
        }

        /// <summary>
        /// Creates an empty hive file, loads it under a fixed temporary key and merges the source
        /// subkey into it. It then forces the enforced entries while the hive is still loaded.
        /// Every call reuses the same temporary key name, so calls must run one after another, each
        /// finishing its using block first.
        /// </summary>
        private void CloneHive(string targetHivePath, string snapvolHiveKeyName, string subkeyToClone)
        {
            logger.DebugFormat(
                "Cloning {0}\\{1} -> {2}", snapvolHiveKeyName, subkeyToClone, targetHivePath);

            const string targetKeyName = "TempHiveForMirageCapture";
            T.Self.CreateEmptyRegistryHive(targetHivePath);
            using (ILoadedHive loadedTarget = T.Self.CreateLoadedHive(targetKeyName, targetHivePath))
            {
                string sourceKeyPath = PathUtils.FullPath(snapvolHiveKeyName, subkeyToClone);
                using (INativeKey source = T.Self.OpenNativeKey(
                    Win32Defs.HKEY_LOCAL_MACHINE,
                    sourceKeyPath,
                    Win32Defs.RegSAM.Read))
                {
                    using (INativeKey target = T.Self.CreateNativeKey(
                        Win32Defs.HKEY_LOCAL_MACHINE, targetKeyName, Win32Defs.RegSAM.AllAccess))
                    {
                        // The empty sieve and empty path copy the whole source subkey into the
                        // target hive root.
                        T.Self.MergeRegistry(source, target, T.Self.CreateEmptyHiveSieve(), "");
                    }
                }

                // The lower-cased file name is "software" or "system" for the two calls made here.
                // It selects which enforced list applies and also serves as the source key name.
                string hiveName = PathUtils.FileName(targetHivePath).ToLower();
                ForceRegistryEntriesFromLiveMachineIntoDelta(hiveName, targetKeyName, hiveName);
            }
        }

        /// <summary>
        /// Any hive name other than "software" or "system" leaves the target unchanged. Example:
        /// for "system" and "Select\Default", the value Default is copied from system\Select to
        /// Select under the temporary key.
        /// </summary>
        private void ForceRegistryEntriesFromLiveMachineIntoDelta(string sourceKeyName, string targetKeyName, string hivename)
        {
            if (hivename == "software")
            {
                foreach (string valuePath in SoftwareValuesToEnforce)
                {
                    CloneValue(sourceKeyName, targetKeyName, valuePath);
                }

                foreach (string key in SoftwareKeysToEnforce)
                {
                    CreateKey(targetKeyName, key);
                }
            }
            else if (hivename == "system")
            {
                foreach (string valuePath in SystemValuesToEnforce)
                {
                    CloneValue(sourceKeyName, targetKeyName, valuePath);
                }
            }
        }

        private void CreateKey(string targetKeyName, string key)
        {
            logger.DebugFormat("CreateKey {0} {1}", targetKeyName, key);
            string keyPath = PathUtils.FullPath(targetKeyName, key);
            // The handle is disposed at once; only the key's existence afterwards matters.
            using(T.Self.CreateNativeKey(
                Win32Defs.HKEY_LOCAL_MACHINE, keyPath, Win32Defs.RegSAM.AllAccess))
            {
            }
        }

        /// <summary>
        /// Splits a value path into key and value name, then prefixes the key with each side's key
        /// name. With source "software" and "Microsoft\Windows NT\CurrentVersion\BuildLabEx", the
        /// value BuildLabEx is copied from software\Microsoft\Windows NT\CurrentVersion to the same
        /// subpath under the target key.
        /// </summary>
        private static void CloneValue(string sourceKeyName, string targetKeyName, string value)
        {
            string valueName = PathUtils.FileName(value);
            string keyName = PathUtils.DirName(value);
            string sourceKeyPath = PathUtils.FullPath(sourceKeyName, keyName);
            string targetKeyPath = PathUtils.FullPath(targetKeyName, keyName);
            T.Self.CloneValue(sourceKeyPath, targetKeyPath, valueName);
        }

        private string HivePathInSvRoot(string hivename)
        {
            return PathUtils.FullPath(
                new[] { SvRootDir(), @"windows\system32\config", hivename });
        }

        /// <summary>
        /// The manifest holds one volume "c" with an empty meta signature. The fake snapshot over
        /// SVROOT is installed before the directory is molded, so the c: scan below runs while it
        /// is the active replacement. FileOpener is set to the same fake snapshot, so reads through
        /// it also resolve into SVROOT.
        /// </summary>
        private void CreateManifestAndHardLinkStore()
        {
            IManifest manifest = new Ralsalia.Common.Manifest.Manifest();
            var volumeEntry = manifest.AddVolume("c");
            volumeEntry.MetaSignature = Ralsalia.Common.Signatures.Signature.EmptySignature;

            AppStackFakeVssSnapshot vss = new AppStackFakeVssSnapshot(SvRootDir());
            OriginalVssSnapshot = Real.SetVssSnapshotReplacement(vss);
            BuildManifestSkeleton(manifest, volumeEntry);

            PopulateHardLinksAndSignatures(manifest);
            FileOpener = vss;
        }

        private string SvRootDir()
        {
            return PathUtils.FullPath(appStackDir, "SVROOT");
        }

        private void PopulateHardLinksAndSignatures(IManifest manifest)
        {
            logger.DebugFormat("Populating hard links");
            // One steward is shared by hard link population, ProcessManifest and signature
            // population, and its final state becomes LayerHardLinkStore. Each step returns a
            // streaming manifest that feeds the next step.
            IHardLinkSteward hardLinkSt = T.Self.CreateHardLinkSteward();
            IStreamingManifest smanifest = T.Self.PopulateHardLinks(
                manifest, hardLinkSt, new ManualProgressToken());
            smanifest = hardLinkSt.ProcessManifest(smanifest);

            logger.DebugFormat("Populating signatures");
            smanifest = T.Self.PopulateSignatures(
                smanifest, hardLinkSt, new ManualProgressToken());

            LayerHardLinkStore = hardLinkSt.GetCvdObject();
            LayerManifest = smanifest;
        }

        private void BuildManifestSkeleton(IManifest manifest, VolumeEntry volumeEntry)
        {
            logger.DebugFormat("Molding SVROOT directory {0}", SvRootDir());
            // Scans "c:" with a machine-area sieve built from the current desktop policy and the
            // expander given to the constructor, filling the manifest's volume entry.
            T.Self.MoldDirectory(
                CreateMachineAreaSieve(),
                manifest,
                "c:",
                volumeEntry,
                new FileAccessAuditor(),
                new ManualProgressToken());
        }

        private ISieve CreateMachineAreaSieve()
        {
            return T.Self.CreateMachineAreaSieve(GetPolicy(), expander, MachineSieveType.LocalScan);
        }

        /// <summary>
        /// Reads the policy from the current container on each call.
        /// </summary>
        public DesktopPolicy GetPolicy()
        {
            return T.Self.GetContainer().Policy;
        }
    }
}
