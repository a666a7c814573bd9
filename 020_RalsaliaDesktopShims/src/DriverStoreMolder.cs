/*
 * Works out how the Windows driver store must change when a machine moves from an old image state
 * to a new one. The constructor converts the new base and app layer manifests, loads the
 * configured non-inbox inf names and computes the FileRepository and inf directory paths. Mold
 * must then be called before any result property is read, since every set is created there. Mold
 * collects package directory names from the old, deletion and new manifests and diffs them into
 * install and uninstall sets. It splits each of those into inbox and out-of-box, then diffs
 * published inf content signatures into publish and unpublish sets.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.Signatures;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Service;

namespace Ralsalia.Desktop.Shims
{
    /// <summary>
    /// Each result property stays null until Mold has run.
    /// </summary>
    public class DriverStoreMolder : IDriverStoreMolder
    {
        private readonly ILogger logger = LogFactory.GetLogger(typeof(DriverStoreMolder));
        private IManifest oldMachineManifest;
        private IManifest newMachineManifest;
        /// <summary>
        /// Source of the uninstall candidates, which are filtered against the new state before use.
        /// </summary>
        private IManifest unfilteredDeletionManifest;
        private IManifest newBaseLayerManifest;
        /// <summary>
        /// Searched in array order after the base layer when locating a new package's inf.
        /// </summary>
        private IManifest[] newAppLayerManifests;
        private string driverStoreFileRepositoryPath;
        private string infDirPath;
        private HashSet<string> oldPackages;
        private HashSet<string> oldPackagesToDelete;
        private HashSet<string> newPackages;
        /// <summary>
        /// Inf file names that are always treated as out-of-box, compared case-insensitively.
        /// </summary>
        private HashSet<string> nonInboxByConfig;

        public DriverStoreMolder(IManifest oldMachineManifest, IManifest newMachineManifest, 
                                 IManifest unfilteredDeletionManifest, IBaseImageIngredients ingredients)
        {
            this.oldMachineManifest = oldMachineManifest;
            this.newMachineManifest = newMachineManifest;
            this.unfilteredDeletionManifest = unfilteredDeletionManifest;
            // Layer manifests are converted here once, so later lookups by path work on IManifest
            // only.
            newBaseLayerManifest = T.Self.ConvertManifest(ingredients.NewImage.Manifest);
            newAppLayerManifests = new IManifest[ingredients.NewLayers.Length];
            for (int i = 0; i < ingredients.NewLayers.Length; i++)
            {
                newAppLayerManifests[i] = T.Self.ConvertManifest(ingredients.NewLayers[i].Manifest);
            }
            // Both setup calls read from T.Self, so the paths and configuration are fixed for this
            // instance's lifetime.
            SetupConfiguration();
            SetupPaths();
        }

        public HashSet<string> OutOfBoxPackagesToInstall { get; private set; }
        /// <summary>
        /// Maps each package path to the path of its matching inf under the Windows inf directory;
        /// the value is null when the package was forced out-of-box by configuration.
        /// </summary>
        public Dictionary<string, string> OutOfBoxPackagesToUninstall { get; private set; }
        public HashSet<string> InboxPackagesToInstall { get; private set; }
        public HashSet<string> InboxPackagesToUninstall { get; private set; }
        public HashSet<string> InboxPackagesToPublish { get; private set; }
        public HashSet<string> InboxPackagesToUnpublish { get; private set; }
        public HashSet<string> FileRepositoryDirsToStage { get; private set; }

        public void Mold()
        {
            // These three sets hold bare package directory names with case-insensitive comparison,
            // and the calculations below depend on them being filled first.
            oldPackages = CollectDriverPackages(oldMachineManifest);
            oldPackagesToDelete = CollectDriverPackages(unfilteredDeletionManifest);
            newPackages = CollectDriverPackages(newMachineManifest);
            CalculateInstallPackages();
            CalculateUninstallPackages();
            // Publishing is computed from inf signatures in the inf directories, independently of
            // the package sets.
            CalculatePackagesToPublish();
        }

        private void CalculateInstallPackages()
        {
            OutOfBoxPackagesToInstall = new HashSet<string>();
            InboxPackagesToInstall = new HashSet<string>();

            // Only packages present in the new state but not in the old one are installed; a
            // package in both is left alone.
            HashSet<string> packagesToInstall = ExceptPackages(newPackages, oldPackages);
            foreach (string packageToInstall in packagesToInstall)
            {
                string fullPackagePath = PathUtils.FullPath(packageToInstall, InfNameFromPackageName(packageToInstall));
                IManifest manifest;
                // The manifest returned is the layer that holds the inf, so the inbox check below
                // looks at that layer's inf directory.
                FileEntry infEntry = InfInPackageFileEntry(fullPackagePath, out manifest);
                if (infEntry == null)
                {
                    logger.WarnFormat("The package {0} does not contain a required inf file, skipping installation...", fullPackagePath);
                    continue;
                }
                string infInWindowsInf;
                if (IsInbox(manifest, infEntry, out infInWindowsInf))
                {
                    InboxPackagesToInstall.Add(fullPackagePath);
                }
                else
                {
                    OutOfBoxPackagesToInstall.Add(fullPackagePath);
                }
            }
        }

        private void CalculateUninstallPackages()
        {
            OutOfBoxPackagesToUninstall = new Dictionary<string, string>();
            InboxPackagesToUninstall = new HashSet<string>();
            // Filters the deletion manifest's packages against the new state, so uninstall is
            // limited to packages absent from the new state.
            HashSet<string> packagesToUninstall = ExceptPackages(oldPackagesToDelete, newPackages);
            foreach (string packageToUninstall in packagesToUninstall)
            {
                string fullPackagePath = PathUtils.FullPath(packageToUninstall, InfNameFromPackageName(packageToUninstall));
                // Uninstalled packages exist only in the old state, so their inf and inbox status
                // are looked up in the old machine manifest.
                FileEntry infEntry = InfInPackageFileEntry(oldMachineManifest, fullPackagePath);
                if (infEntry == null)
                {
                    logger.WarnFormat("The package {0} does not contain a required inf file, skipping uninstall...", fullPackagePath);
                    continue;
                }
                string infInWindowsInf;
                if (IsInbox(oldMachineManifest, infEntry, out infInWindowsInf))
                {
                    InboxPackagesToUninstall.Add(fullPackagePath);
                }
                else
                {
                    OutOfBoxPackagesToUninstall.Add(fullPackagePath, infInWindowsInf);
                }
            }
            // Holds every package directory name collected from the old machine manifest, as the
            // same set instance, not just those being uninstalled.
            FileRepositoryDirsToStage = oldPackages;
        }

        /// <summary>
        /// Collects content signatures of inf files directly in the inf directory whose names do
        /// not start with "oem". An empty set results when the directory is absent.
        /// </summary>
        private HashSet<Signature> PublishedInfSignatures(IManifest manifest)
        {
            HashSet<Signature> publishedInfSignatures = new HashSet<Signature>();
            foreach (ManifestNode node in GetNodes(manifest, infDirPath))
            {
                if (node.Type != EntryType.File)
                {
                    continue;
                }
                var infNode = AsInfNode(node);
                if (infNode == null)
                {
                    continue;
                }
                if (!infNode.Name.StartsWith("oem", StringComparison.OrdinalIgnoreCase))
                {
                    publishedInfSignatures.Add(infNode.DataSignature);
                }
            }
            return publishedInfSignatures;
        }

        private void CalculatePackagesToPublish()
        {
            HashSet<Signature> oldSignatures = PublishedInfSignatures(oldMachineManifest);
            HashSet<Signature> newSignatures = PublishedInfSignatures(newMachineManifest);

            // Plain set differences: a signature only in the old state is unpublished and one only
            // in the new state is published, so an inf whose content is unchanged appears in
            // neither.
            HashSet<Signature> unpublish = new HashSet<Signature>(oldSignatures);
            unpublish.ExceptWith(newSignatures);
            HashSet<Signature> publish = new HashSet<Signature>(newSignatures);
            publish.ExceptWith(oldSignatures);
            InboxPackagesToPublish = SignaturesToPackages(newMachineManifest, publish);
            InboxPackagesToUnpublish = SignaturesToPackages(oldMachineManifest, unpublish);
        }

        /// <summary>
        /// Maps signatures back to packages by scanning every directory in the FileRepository and
        /// checking the data signature of the inf named after that directory. The result uses the
        /// same package directory plus inf name form as the install sets.
        /// </summary>
        private HashSet<string> SignaturesToPackages(IManifest manifest, HashSet<Signature> signatures)
        {
            HashSet<string> packages = new HashSet<string>();
            DirectoryEntry driverStoreEntry = (DirectoryEntry)manifest.GetNode(driverStoreFileRepositoryPath);
            foreach (ManifestNode entry in driverStoreEntry.Entries)
            {
                if (entry.Type != EntryType.Directory)
                {
                    continue;
                }
                string infName = InfNameFromPackageName(entry.Name);
                string windowsInfPath = PathUtils.FullPath(entry.Path, infName);
                FileEntry infEntry = (FileEntry)manifest.GetNode(windowsInfPath);
                if (infEntry != null && signatures.Contains(infEntry.DataSignature))
                {
                    // Adds the directory name combined with the inf name, not the full entry path.
                    packages.Add(PathUtils.FullPath(entry.Name, infName));
                }
            }
            return packages;
        }

        /// <summary>
        /// Returns the first match, checking the new base layer before any app layer, so a package
        /// present in several layers resolves to the base layer. Both the entry and manifest are
        /// null when no layer has the inf.
        /// </summary>
        private FileEntry InfInPackageFileEntry(string packageName, out IManifest manifest)
        {
            string infInPackagePath = PathUtils.FullPath(driverStoreFileRepositoryPath, packageName);
            FileEntry entry = (FileEntry)newBaseLayerManifest.GetNode(infInPackagePath);
            if (entry != null)
            {
                manifest = newBaseLayerManifest;
                return entry;
            }

            for (int i = 0;  i < newAppLayerManifests.Length;  i++)
            {
                entry = (FileEntry)newAppLayerManifests[i].GetNode(infInPackagePath);
                if (entry != null)
                {
                    manifest = newAppLayerManifests[i];
                    return entry;
                }
            }
            manifest = null;
            return null;
        }

        private FileEntry InfInPackageFileEntry(IManifest manifest, string packageName)
        {
            string infInPackagePath = PathUtils.FullPath(driverStoreFileRepositoryPath, packageName);
            return (FileEntry)manifest.GetNode(infInPackagePath);
        }

        /// <summary>
        /// Decides inbox status in three steps: a configured non-inbox name gives false; an inf
        /// with no content match in the inf directory gives true; otherwise the matched name
        /// decides, where "oem..." names mean out-of-box. The out path is set only when a match was
        /// found.
        /// </summary>
        private bool IsInbox(IManifest manifest, FileEntry infInPackageEntry, out string infInWindowsInfPath)
        {
            infInWindowsInfPath = null;
            if (IsConfiguredAsNonInbox(infInPackageEntry.Name))
            {
                return false;
            }
            string infInWindowsInfName = InfInWindowsInf(manifest, infInPackageEntry);

            if (infInWindowsInfName == null)
            {
                return true;
            }

            infInWindowsInfPath = PathUtils.FullPath(infDirPath, infInWindowsInfName);
            return !IsOemInfFileName(infInWindowsInfName);
        }

        private static bool IsOemInfFileName(string infInWindowsInfName)
        {
            return infInWindowsInfName.StartsWith("oem", StringComparison.OrdinalIgnoreCase);
        }

        private bool IsConfiguredAsNonInbox(string infName)
        {
            return nonInboxByConfig.Contains(infName);
        }

        /// <summary>
        /// Matches by data signature, not by name, and returns the first inf file name found in
        /// enumeration order, or null.
        /// </summary>
        private string InfInWindowsInf(IManifest manifest, FileEntry infInPackageEntry)
        {
            foreach (ManifestNode node in GetNodes(manifest, infDirPath))
            {
                var entry = AsInfNode(node);
                if (entry == null)
                {
                    continue;
                }
                if (entry.DataSignature == infInPackageEntry.DataSignature)
                {
                    return entry.Name;
                }
            }
            return null;
        }

        /// <summary>
        /// Cuts the name just after ".inf". For example, "foo.inf_amd64_abc" has ".inf_" at index
        /// 3, giving 3 + 5 - 1 = 7 and returning "foo.inf".
        /// </summary>
        private string InfNameFromPackageName(string driverPackage)
        {
            int extensionEndingPoint = driverPackage.IndexOf(".inf_", StringComparison.OrdinalIgnoreCase) + ".inf_".Length - 1;
            return driverPackage.Substring(0, extensionEndingPoint);
        }

        /// <summary>
        /// Directories under FileRepository without their expected inf file are skipped, so every
        /// name in the result has a locatable inf in that same manifest.
        /// </summary>
        private HashSet<string> CollectDriverPackages(IManifest manifest)
        {
            HashSet<string> oldPackages = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ManifestNode node in GetNodes(manifest, driverStoreFileRepositoryPath))
            {
                if (node.Type != EntryType.Directory)
                {
                    continue;
                }
                string inf = PathUtils.FullPath(node.Name, InfNameFromPackageName(node.Name));
                FileEntry infEntry = InfInPackageFileEntry(manifest, inf);
                if (infEntry==null)
                {
                    logger.DebugFormat("Skipping package {0} as the {1} inf file is missing", node.Name, inf);
                    continue;
                }
                // Stores only the directory name; callers rebuild the inf path with
                // InfNameFromPackageName.
                oldPackages.Add(node.Name);                
            }

            return oldPackages;
        }

        private void SetupPaths()
        {
            // Paths come from the future system's directory rather than the running machine's.
            driverStoreFileRepositoryPath = PathUtils.FullPath(GetSystemDirectory(), @"\DriverStore\FileRepository");
            string windowsDirectory = GetWindowsDirectory();
            infDirPath = PathUtils.FullPath(windowsDirectory, "inf");
        }

        private void SetupConfiguration()
        {
            string nonInboxDriversConfig = T.Self.GetConfiguration().GetConfigString("nonInboxDrivers");
            // The configured value is a semicolon-separated list of inf file names.
            nonInboxByConfig = new HashSet<string>(nonInboxDriversConfig.Split(';'), StringComparer.OrdinalIgnoreCase);
        }

        private static string GetSystemDirectory()
        {
            return T.Self.GetFutureSystem().SystemDirectory;
        }

        private static string GetWindowsDirectory()
        {
            string systemDirectory = GetSystemDirectory();
            // Drops the trailing "\system32" by length, for example "C:\Windows\system32" becomes
            // "C:\Windows".
            return systemDirectory.Remove(systemDirectory.Length - @"\system32".Length);
        }

        /// <summary>
        /// Returns the names in the first set that are absent from the second, in a new
        /// case-insensitive set. Membership in the second set uses that set's own comparer.
        /// </summary>
        private HashSet<string> ExceptPackages(HashSet<string> newPackages, HashSet<string> oldPackages)
        {
            HashSet<string> diff = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string package in newPackages)
            {
                if (!oldPackages.Contains(package))
                {
                    diff.Add(package);
                }
            }
            return diff;
        }

        /// <summary>
        /// Returns the node as a file entry only when it is a file whose name ends in ".inf",
        /// ignoring case; otherwise it returns null.
        /// </summary>
        private static FileEntry AsInfNode(ManifestNode node)
        {
            if (node.Type != EntryType.File)
            {
                return null;
            }

            var entry = (FileEntry)node;
            if (!IsInfFilename(entry.Name))
            {
                return null;
            }
            return entry;
        }

        private static bool IsInfFilename(string filename)
        {
            return filename.EndsWith(".inf", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A missing path yields an empty collection, so callers simply loop over nothing.
        /// </summary>
        private static ICollection<ManifestNode> GetNodes(IManifest manifest, string path)
        {
            EntryContainer container = (EntryContainer)manifest.GetNode(path);
            return container != null ? container.Entries : new Collection<ManifestNode>();
        }
    }

    /// <summary>
    /// Exception type carrying only a message for driver store failures.
    /// </summary>
    public class DriverStoreException : Exception
    {
        public DriverStoreException(string msg) : base(msg) {}
    }
}
