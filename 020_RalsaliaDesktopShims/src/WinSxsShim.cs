/*
 * Handles C runtime side-by-side assemblies and leftovers in WinSxS across an image commit and the
 * following startup. Before an image commit that does not target an XP hive, GoPreCommit compares
 * the new local manifest with a preinstalled baseline. It picks CRT package directories and policy
 * manifests that the baseline lacks and copies their files into temp directories with the rally
 * calls. It schedules after-boot moves of those directories into the data directory and records
 * the staged names as ';'-joined values in the future hive's volatile configuration. When enabled
 * by configuration, it also schedules orphaned WinSxS packages, new WinSxS files and manifest
 * files for eviction or deletion after boot. On startup, OnStartup reads the recorded names,
 * installs each staged manifest through the WinSxS assembly cache, and then deletes the recorded
 * values. The pre-commit steps share instance fields set by Initialize, so it must run first.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Ralsalia.Common;
using Ralsalia.Common.Manifest;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Service;
using Ralsalia.Desktop.Tee;
using Ralsalia.Common.Logger;

namespace Ralsalia.Desktop.Shims
{
    public class WinSxsShim : IOnPreCommit, IOnStartup
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof (WinSxsShim));

        /// <summary>
        /// Names of WinSxS directories that GetOrphanedPackages never schedules for eviction; the
        /// match is case-insensitive because it runs against NotInstalled's set.
        /// </summary>
        private HashSet<string> BuiltInWinsxsDirs = new HashSet<string>(Constants.BuiltInWinsxsDirs);

        private CommitParameters commitParameters;
        private string sxsDir, manifestsDir;
        private IManifest newMachineManifest;
        private string ralliedPolicyDir;
        private IStreamingManifest preInstalledManifest;
        /// <summary>
        /// Both staging sets stay null when no CRT item is found; WriteDelimitedValue accepts null
        /// and writes nothing.
        /// </summary>
        private HashSet<string> packagesToStage;
        private HashSet<string> policiesToStage;
        /// <summary>
        /// Substring that a CRT manifest file name must contain, anywhere and in any case, to count
        /// as a policy.
        /// </summary>
        private const string PolicyIdentifier = "_policy.";
        /// <summary>
        /// Static but rebuilt on every Initialize from the case-insensitive
        /// "crtPackageIdentifierRegex" setting; IsCrtPackage depends on it, so collection must not
        /// run before Initialize.
        /// </summary>
        private static Regex CrtPackageIdentifierRegex;
        /// <summary>
        /// File names found directly inside winsxs\manifests, compared case-insensitively, for the
        /// new manifest and for the baseline.
        /// </summary>
        private HashSet<string> newMachineManifestsDirectory;
        private HashSet<string> preInstalledManifestsDirectory;

        /// <summary>
        /// Does nothing for non-image commits or when the merged future software hive is XP.
        /// </summary>
        public void OnPreCommit(CommitParameters commitParameters)
        {
            if (!commitParameters.IsImageOperation())
            {
                return;
            }

            if (IsXp(commitParameters.LoadedMergedSoftwareHive))
            {
                logger.InfoFormat("OnPreCommit: future hive is XP, doing nothing");
                return;
            }

            GoPreCommit(commitParameters);
        }

        private static bool IsXp(string hive)
        {
            return T.Self.IsXpHive(hive);
        }

        /// <summary>
        /// The baseline is the old machine manifest when there is no change-set image, and the new
        /// image's manifest otherwise.
        /// </summary>
        private void SelectCrtPackagesManifest()
        {
            if (commitParameters.ManifestCatalog.ImageIngredients.ChangeSetImage == null)
            {
                logger.DebugFormat("Base layer was not changed, using machine manifest for preinstalled info.");
                preInstalledManifest = commitParameters.ManifestCatalog.OldMachineManifest;
            }
            else
            {
                logger.DebugFormat("Base layer was changed, using new image manifest for preinstalled info.");
                preInstalledManifest = commitParameters.ManifestCatalog.ImageIngredients.NewImage.Manifest;
            }
        }

        /// <summary>
        /// Order matters: Initialize sets manifestsDir and the regex, the directory sets feed both
        /// collections, and WriteInstallList must follow staging, which removes failed packages.
        /// </summary>
        private void GoPreCommit(CommitParameters commitParameters)
        {
            Initialize(commitParameters);
            newMachineManifestsDirectory = CollectManifestsDirectory(newMachineManifest);
            preInstalledManifestsDirectory = CollectManifestsDirectory(preInstalledManifest);
            GoPreCommitPackages();
            GoPreCommitPolicies();
            WriteInstallList();
            CleanWinSxsRedundancies();
        }

        private void Initialize(CommitParameters commitParameters)
        {
            this.commitParameters = commitParameters;
            // winsxs and its manifests directory are resolved under the future system's Windows
            // directory, not the running one.
            sxsDir = PathUtils.FullPath(T.Self.GetFutureSystem().WindowsDirectory, @"\winsxs");
            manifestsDir = PathUtils.FullPath(sxsDir, "manifests");
            newMachineManifest = T.Self.ConvertManifest(commitParameters.ManifestCatalog.NewLocalManifest);
            ralliedPolicyDir = RalliedPoliciesDir();
            CrtPackageIdentifierRegex = new Regex(T.Self.GetConfiguration().GetConfigString("crtPackageIdentifierRegex"), RegexOptions.IgnoreCase);
            SelectCrtPackagesManifest();
        }

        private void CleanWinSxsRedundancies()
        {
            if (!ShouldCleanWinSxs())
            {
                logger.Debug("Not going to clean WinSxs");
                return;
            }

            EvictOrphanedPackages();
            ScheduleDeletionOfRedundantFiles();
            CleanManifestsDirectory();
        }

        /// <summary>
        /// Needs the evictRedundantWinSxsFiles setting on top of the ShouldCleanWinSxs checks.
        /// Every file node that the delta of the new manifest against the baseline marks as Add,
        /// and that lies under winsxs, is deleted after boot.
        /// </summary>
        private void ScheduleDeletionOfRedundantFiles()
        {
            if (!T.Self.GetConfiguration().GetConfigBool("evictRedundantWinSxsFiles"))
            {
                return;
            }

            IManifestOps manifestOps = T.Self.CreateManifestOps();
            IStreamingManifest deltaManifest = manifestOps.DeltaManifest(newMachineManifest, preInstalledManifest);
            manifestOps.VisitManifest(deltaManifest, node =>
            {
                if (node.Type != EntryType.File)
                {
                    return;
                }

                if (node.Operation != ManifestOperation.Add)
                {
                    return;
                }

                if (!PathUtils.IsChild(node.Path, sxsDir))
                {
                    return;
                }

                logger.TraceFormat("Redundant WinSxS file to delete: {0}", node.Path);
                DeleteFileAfterBoot(node.Path);
            });
        }

        /// <summary>
        /// The evictRedundantWinSxsPackages setting must be on before the remaining checks are even
        /// considered.
        /// </summary>
        private bool ShouldCleanWinSxs()
        {
            if (!T.Self.GetConfiguration().GetConfigBool("evictRedundantWinSxsPackages"))
            {
                return false;
            }

            // Without a change-set image there is no base-layer change to compare against, and
            // Migration is excluded as well.
            if (commitParameters.ManifestCatalog.ImageIngredients.ChangeSetImage == null)
            {
                return false;
            }

            if (commitParameters.Operation == CommitOperation.Migration)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Example: new {a.manifest, a.cat, b.cat} and baseline {a.manifest} schedule a.cat and
        /// b.cat for deletion after boot.
        /// </summary>
        private void CleanManifestsDirectory()
        {
            HashSet<string> clean = GetManifestsDirectoryFilesToClean();
            foreach (var directoryName in clean)
            {
                string fullPath = PathUtils.FullPath(manifestsDir, directoryName);
                logger.TraceFormat("Will delete '{0}' after boot", fullPath);
                DeleteFileAfterBoot(fullPath);
            }
        }

        private HashSet<string> GetManifestsDirectoryFilesToClean()
        {
            var collectopMani = new HashSet<string>(newMachineManifestsDirectory);
            collectopMani.ExceptWith(preInstalledManifestsDirectory);
            return collectopMani;
        }

        /// <summary>
        /// Every winsxs directory in the new manifest but not the baseline, built-in names aside,
        /// is moved to the eviction directory after boot instead of being deleted.
        /// </summary>
        private void EvictOrphanedPackages()
        {
            HashSet<string> clean = GetOrphanedPackages();
            foreach (string directoryName in clean)
            {
                logger.TraceFormat("Will evict package '{0}' after boot", directoryName);
                var fullPath = PathUtils.FullPath(sxsDir, directoryName);
                EvictDirAfterBoot(fullPath);
            }
        }

        private HashSet<string> GetOrphanedPackages()
        {
            var collectNewMani = CollectAllPackages(newMachineManifest);
            var collectOldMani = CollectAllPackages(preInstalledManifest);
            var notInstalled = NotInstalled(collectNewMani, collectOldMani);
            notInstalled.ExceptWith(BuiltInWinsxsDirs);
            return notInstalled;
        }

        /// <summary>
        /// If the new manifest has no CRT package, packagesToStage stays null and nothing is staged
        /// or recorded.
        /// </summary>
        private void GoPreCommitPackages()
        {
            logger.TraceFormat("Collecting new packages...");
            HashSet<string> packagesInNewManifest = CollectCrtPackages(newMachineManifest, newMachineManifestsDirectory);
            if (packagesInNewManifest.Count == 0)
            {
                logger.InfoFormat("No CRT packages in new local manifest, skipping.");
                return;
            }

            logger.TraceFormat("Collecting preinstalled packages...");
            IEnumerable<string> preInstalledPackages = CollectCrtPackages(preInstalledManifest, preInstalledManifestsDirectory);
            // Only packages missing from the baseline, by case-insensitive name, are staged.
            packagesToStage = NotInstalled(packagesInNewManifest, preInstalledPackages);
            StagePackages();
        }

        /// <summary>
        /// Policies come from the manifests directory sets alone, not from directory nodes; an
        /// empty result leaves policiesToStage null.
        /// </summary>
        private void GoPreCommitPolicies()
        {
            logger.TraceFormat("Collecting new policies...");
            HashSet<string> policiesInNewManifest = CollectCrtPolicies(newMachineManifestsDirectory);
            if (policiesInNewManifest.Count == 0)
            {
                logger.InfoFormat("No CRT policies is new local manifest, skipping.");
                return;
            }

            logger.TraceFormat("Collecting preinstalled policies...");
            IEnumerable<string> preInstalledPolicies = CollectCrtPolicies(preInstalledManifestsDirectory);
            policiesToStage = NotInstalled(policiesInNewManifest, preInstalledPolicies);
            StagePolicies();
        }

        /// <summary>
        /// The value names written here are the same ones OnStartup reads and Cleanup deletes.
        /// </summary>
        private void WriteInstallList()
        {
            using (IVolatileConfiguration future = CreateFutureConfigruation())
            {
                WriteDelimitedValue(future, "CrtPackagesToInstall", packagesToStage);
                WriteDelimitedValue(future, "CrtPoliciesToInstall", policiesToStage);
            }
        }

        /// <summary>
        /// An empty or null set writes nothing, so OnStartup later gets its "" default. Order
        /// follows HashSet enumeration, so it is not guaranteed.
        /// </summary>
        private void WriteDelimitedValue(IVolatileConfiguration config, string keyName, HashSet<string> values)
        {
            if (values == null || values.Count == 0)
            {
                return;
            }

            string valueToWrite = string.Join(";", new List<string>(values).ToArray());
            config.SetStringValue(keyName, valueToWrite);
            logger.DebugFormat("{0} : {1}", keyName, valueToWrite);
        }

        private IVolatileConfiguration CreateFutureConfigruation()
        {
            return T.Self.CreateVolatileConfiguration(commitParameters.LoadedMergedSoftwareHive);
        }

        /// <summary>
        /// Example: all {A,b} and installed {a} give {b}, because the comparer ignores case;
        /// ExceptWith uses this set's comparer.
        /// </summary>
        private HashSet<string> NotInstalled(IEnumerable<string> allPackages, IEnumerable<string> installedPackages)
        {
            var notInstalled = new HashSet<string>(allPackages, StringComparer.OrdinalIgnoreCase);
            notInstalled.ExceptWith(installedPackages);
            return notInstalled;
        }

        /// <summary>
        /// The rallied temp directory is emptied first so that only this run's packages get moved.
        /// </summary>
        private void StagePackages()
        {
            if (packagesToStage.Count == 0)
            {
                return;
            }

            List<string> failedPackages = new List<string>();
            T.Self.RecursiveDirectoryDelete(RalliedPackagesDir());
            foreach (var package in packagesToStage)
            {
                try
                {
                    StagePackage(package);
                }
                catch (Exception ex)
                {
                    logger.DebugFormat("Failed to stage package: {0}, message: {1}", package, ex.Message);
                    failedPackages.Add(package);
                }
            }

            if (failedPackages.Count != 0)
            {
                // Failed packages are dropped here so WriteInstallList, which runs later, does not
                // record them for installation.
                packagesToStage.ExceptWith(failedPackages);
            }

            EvictAndMoveDirAfterBoot(RalliedPackagesDir(), TempPackagesDir(), "RalliedCrtPackages");
        }

        /// <summary>
        /// Unlike packages, a policy that fails to stage is not caught here, so the exception
        /// leaves OnPreCommit.
        /// </summary>
        private void StagePolicies()
        {
            if (policiesToStage.Count == 0)
            {
                return;
            }

            T.Self.RecursiveDirectoryDelete(ralliedPolicyDir);
            T.Self.GetWin32FileSystem().CreateDirectory(ralliedPolicyDir);
            foreach (var policy in policiesToStage)
            {
                StagePolicy(policy);
            }

            EvictAndMoveDirAfterBoot(RalliedPoliciesDir(), TempPoliciesDir(), "RalliedCrtPolicies");
        }

        /// <summary>
        /// Two after-boot moves are registered in this order: the existing target goes into the
        /// eviction directory under evictName, then the source takes the target's path.
        /// </summary>
        private void EvictAndMoveDirAfterBoot(string source, string target, string evictName)
        {
            string evictPolicyDir = PathUtils.FullPath(T.Self.GetPathLore().GetPath(SpecialPath.EvictionDir), evictName);
            commitParameters.PivotDrafter.MoveDirAfterBoot(target, evictPolicyDir);
            commitParameters.PivotDrafter.MoveDirAfterBoot(source, target);
        }

        private void EvictDirAfterBoot(string dirPath)
        {
            // The eviction path is the directory's own name with Random()'s result appended.
            string evictPolicyDir = PathUtils.FullPath(T.Self.GetPathLore().GetPath(SpecialPath.EvictionDir), PathUtils.FileName(dirPath)) + T.Self.Random();
            commitParameters.PivotDrafter.MoveDirAfterBoot(dirPath, evictPolicyDir);
        }

        private void DeleteFileAfterBoot(string filePath)
        {
            commitParameters.PivotDrafter.DeleteAfterBoot(filePath);
        }

        /// <summary>
        /// Example: package "pkg" rallies winsxs\pkg as a whole, then manifests\pkg.manifest and
        /// manifests\pkg.cat into the directory returned for it; OnStartup later expects
        /// pkg\pkg.manifest there.
        /// </summary>
        private void StagePackage(string packageName)
        {
            logger.TraceFormat("Staging package {0}", packageName);
            string packageDirectory = PathUtils.FullPath(sxsDir, packageName);
            string rallyAbsoluteDirectoryPath = RallyDirectory(packageDirectory);

            string manifestFile = PathUtils.FullPath(manifestsDir, packageName);
            RallyFile(rallyAbsoluteDirectoryPath, manifestFile + ".manifest");
            RallyFile(rallyAbsoluteDirectoryPath, manifestFile + ".cat");
        }

        /// <summary>
        /// The policy name is already a manifest file name; its catalog is the same path with a
        /// "cat" extension, and both go flat into ralliedPolicyDir.
        /// </summary>
        private void StagePolicy(string policyNameAsManifest)
        {
            logger.TraceFormat("Staging policy {0}", policyNameAsManifest);
            string manifestPath = PathUtils.FullPath(new[] {sxsDir, "manifests", policyNameAsManifest});
            string catPath = PathUtils.ChangeExtension(manifestPath, "cat");
            RallyFile(ralliedPolicyDir, manifestPath);
            RallyFile(ralliedPolicyDir, catPath);
        }

        private string RallyDirectory(string fullPath)
        {
            return T.Self.RallyCompleteDirectory("RalliedCrtPackages", fullPath,
                    newMachineManifest,
                    commitParameters.FuturePathTranslator,
                    commitParameters.ManifestCatalog.DeltaHardLinkBouncer,
                    true);
        }

        private void RallyFile(string directory, string fullPath)
        {
            T.Self.RallyFile(directory, fullPath, commitParameters.FuturePathTranslator, commitParameters.ManifestCatalog.DeltaHardLinkBouncer);
        }

        /// <summary>
        /// Only file nodes whose parent is exactly winsxs\manifests count, and they are stored by
        /// file name.
        /// </summary>
        private HashSet<string> CollectManifestsDirectory(IStreamingManifest manifest)
        {
            var collected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ManifestNode node in manifest)
            {
                if (node.Type == EntryType.File && PathUtils.IsDirectChild(node.Path, manifestsDir))
                {
                    collected.Add(node.Name);
                }
            }
            return collected;
        }

        private HashSet<string> CollectCrtPackages(IStreamingManifest manifest, HashSet<string> manifestsDirectory)
        {
            var collected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ManifestNode node in manifest)
            {
                // A CRT package is a directory directly under winsxs whose name matches the regex
                // and whose "<name>.cat" exists in the given manifests set.
                if (node.Type == EntryType.Directory && PathUtils.IsDirectChild(node.Path, sxsDir) && IsCrtPackage(node.Name) && manifestsDirectory.Contains(node.Name + ".cat"))
                {
                    logger.TraceFormat("Collected CRT package '{0}'", node.Name);
                    collected.Add(node.Name);
                }
            }
            return collected;
        }

        private HashSet<string> CollectAllPackages(IStreamingManifest manifest)
        {
            var collected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ManifestNode node in manifest)
            {
                if (node.Type == EntryType.Directory && PathUtils.IsDirectChild(node.Path, sxsDir))
                {
                    logger.VerboseFormat("Collected package '{0}'", node.Name);
                    collected.Add(node.Name);
                }
            }
            return collected;
        }

        private HashSet<string> CollectCrtPolicies(HashSet<string> manifestsDirectory)
        {
            var collected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var file in manifestsDirectory)
            {
                // Each policy manifest must have a catalog of the same name in the same set;
                // otherwise it is skipped.
                if (IsCrtPolicyManifest(file) && manifestsDirectory.Contains(PathUtils.ChangeExtension(file, "cat")))
                {
                    logger.TraceFormat("Collected CRT policy '{0}'", file);
                    collected.Add(file);
                }
            }
            return collected;
        }

        private static bool IsCrtPackage(string dirName)
        {
            return CrtPackageIdentifierRegex.IsMatch(dirName);
        }

        private static bool IsCrtPolicyManifest(string fileName)
        {
            return IsCrtPackage(fileName) && fileName.IndexOf(PolicyIdentifier, StringComparison.OrdinalIgnoreCase) != -1 && fileName.EndsWith(".manifest", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Checks the running OS, whose major version 5 is XP, while IsXp(string) checks the future
        /// hive.
        /// </summary>
        private static bool IsXp()
        {
            return T.Self.GetOsVersion().Version.Major == 5;
        }

        /// <summary>
        /// Runs after the reboot that applies the scheduled moves, so the manifests are read from
        /// the data-directory targets. Packages are installed before policies.
        /// </summary>
        public void OnStartup(IStartupReport startupReport)
        {
            if (IsXp())
            {
                logger.InfoFormat("OnStartup: XP, doing nothing");
                return;
            }

            var assemblyCache = T.Self.CreateWinSxsAssemblyCache();

            foreach (string package in SplitValue("CrtPackagesToInstall"))
            {
                InstallPackage(assemblyCache, package);
            }

            foreach (string policy in SplitValue("CrtPoliciesToInstall"))
            {
                InstallPolicy(assemblyCache, policy);
            }

            Cleanup();
        }

        /// <summary>
        /// Removing the values means a later startup installs nothing again, unless a new commit
        /// records more names.
        /// </summary>
        private static void Cleanup()
        {
            var volatileConfig = T.Self.GetVolatileConfiguration();
            volatileConfig.DeleteValue("CrtPackagesToInstall");
            volatileConfig.DeleteValue("CrtPoliciesToInstall");
        }

        private static FUSION_INSTALL_REFERENCE CreateReference()
        {
            // The reference uses the uninstall refcount scheme GUID from WinSxsApi; cbSize must
            // equal the marshalled size of the structure.
            return new FUSION_INSTALL_REFERENCE
            {
                guidScheme = WinSxsApi.FusionRefcountUninstallGuid,
                szIdentifier = "MirageWinSxs",
                szNonCannonicalData = null,
                dwFlags = 0,
                cbSize = (uint) Marshal.SizeOf(typeof (FUSION_INSTALL_REFERENCE))
            };
        }

        /// <summary>
        /// Failures are logged as warnings and swallowed, so the remaining items still install and
        /// Cleanup still runs.
        /// </summary>
        private static void SafeInstallAssembly(IAssemblyCache cache, string path)
        {
            try
            {
                logger.DebugFormat("SafeInstallAssembly: {0}", path);
                cache.InstallAssembly(0, path, CreateReference());
            }
            catch (Exception ex)
            {
                logger.WarnFormat("Failed to install assembly: {0}, message: {1}", path, ex.Message);
            }
        }

        /// <summary>
        /// Staging happens under the temp directory; TempPackagesDir, under the data directory, is
        /// where the after-boot move places it and where OnStartup reads from.
        /// </summary>
        private static string RalliedPackagesDir()
        {
            return PathUtils.FullPath(T.Self.GetPathLore().GetPath(SpecialPath.TempDir), "RalliedCrtPackages");
        }
        private static string TempPackagesDir()
        {
            return PathUtils.FullPath(T.Self.GetPathLore().GetPath(SpecialPath.DataDir), "RalliedCrtPackages");
        }

        private static string RalliedPoliciesDir()
        {
            return PathUtils.FullPath(T.Self.GetPathLore().GetPath(SpecialPath.TempDir), "RalliedCrtPolicies");
        }
        private static string TempPoliciesDir()
        {
            return PathUtils.FullPath(T.Self.GetPathLore().GetPath(SpecialPath.DataDir), "RalliedCrtPolicies");
        }

        private static void InstallPackage(IAssemblyCache cache, string packageName)
        {
            string manifestFile = PathUtils.FullPath(new[] {TempPackagesDir(), packageName, packageName + ".manifest"});
            SafeInstallAssembly(cache, manifestFile);
        }

        private static string[] SplitValue(string key)
        {
            string value = T.Self.GetVolatileConfiguration().GetStringValue(key, "");
            // An absent value returns "" and maps to an empty array instead of one empty item.
            return string.IsNullOrEmpty(value) ? new string[0] : value.Split(';');
        }

        private static void InstallPolicy(IAssemblyCache cache, string policyManifest)
        {
            var policyManifestPath = PathUtils.FullPath(TempPoliciesDir(), policyManifest);
            SafeInstallAssembly(cache, policyManifestPath);
        }
    }
}
