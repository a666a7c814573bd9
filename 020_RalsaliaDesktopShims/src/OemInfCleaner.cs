/*
 * Retires OEM INF files whose content belonged to the previous image but not to the new one when
 * an image is downloaded or rebased. Clean is the entry point: it builds a cleaner, prepares a
 * fresh retired-INF folder, computes the data signatures present in the previous image and its
 * layers but absent from the new image and its layers, then queues after-boot moves of matching
 * INFs out of the Windows inf folder along with deletion of their .pnf and .cat files. The retired
 * file names go to orphan device cleanup and are returned to the caller.
 */
using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.DesktopUtils;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.Signatures;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Service;
using Ralsalia.Desktop.Tee;

namespace Ralsalia.Desktop.Shims
{
    public class OemInfCleaner
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(OemInfCleaner));

        private IManifestCatalog catalog;
        private IPivotDrafter pivotDrafter;
        private string windowsInfPath;
        private IFutureSystem futureSystem;
        private string retiredInfPath;
        private string retiredInfPathInDataDir;
        private string backupRetiredInfPathInDataDir;
        /// <summary>
        /// Content signatures decide what is retired, so an INF whose content is unchanged is kept
        /// even if its name differs.
        /// </summary>
        private HashSet<Signature> signaturesToDelete = new HashSet<Signature>();

        public static IEnumerable<string> Clean(CommitParameters commitParameters)
        {
            if (!IsImageChangeOperation(commitParameters.Operation))
                return new List<string>();
            
            // Without a previous manifest nothing can be compared, so nothing moves and an empty
            // list is returned.
            if (commitParameters.ManifestCatalog.ImageIngredients.PreviousImage.Manifest == null)
            {
                logger.Info("No old image");
                return new List<string>();     
            }

            var instance = new OemInfCleaner(commitParameters.ManifestCatalog, commitParameters.PivotDrafter);
            instance.Go();

            T.Self.CleanOrphanDevices(instance.MovedInfs, commitParameters);
            return instance.MovedInfs;
        }

        /// <summary>
        /// Holds bare file names such as oem7.inf, not full paths.
        /// </summary>
        private List<string> MovedInfs { get; set; }

        /// <summary>
        /// Private, so every instance is created through Clean, which runs Go before reading
        /// MovedInfs.
        /// </summary>
        private OemInfCleaner(IManifestCatalog catalog, IPivotDrafter pivotDrafter)
        {
            this.catalog = catalog;
            this.pivotDrafter = pivotDrafter;
            MovedInfs = new List<string>();
            futureSystem = T.Self.GetFutureSystem();
            SetupPaths();
        }

        private void SetupPaths()
        {
            windowsInfPath = PathUtils.FullPath(futureSystem.WindowsDirectory, "inf");
            retiredInfPath = PathUtils.FullPath(futureSystem.WindowsDirectory, "MirageInfOld");
            var pathLore = T.Self.GetPathLore();
            retiredInfPathInDataDir = PathUtils.FullPath(pathLore.GetPath(SpecialPath.DataDir), "MirageInfOld");
            backupRetiredInfPathInDataDir = PathUtils.FullPath(pathLore.GetPath(SpecialPath.EvictionDir), "MirageInfOld.MRBackup");
        }

        /// <summary>
        /// signaturesToDelete is filled by CalculateSignaturesToDelete and read only by MoveInfs,
        /// so those two calls cannot swap places.
        /// </summary>
        private void Go()
        {
            SetupRetiredInfFolder();
            CalculateSignaturesToDelete();
            MoveInfs();
        }

        private void SetupRetiredInfFolder()
        {
            var fileSystem = T.Self.GetWin32FileSystem();

            // Clears any leftover backup so the after-boot move into that path finds it empty.
            T.Self.RecursiveDirectoryDelete(backupRetiredInfPathInDataDir);
            
            fileSystem.CreateDirectory(retiredInfPathInDataDir);
            CopyInfFolderSecurityBuffer();
            
            // Queued in this order: the existing retired folder goes to the backup path first,
            // freeing its path for the newly built folder from the data directory.
            pivotDrafter.MoveDirAfterBoot(retiredInfPath, backupRetiredInfPathInDataDir);
            pivotDrafter.MoveDirAfterBoot(retiredInfPathInDataDir, retiredInfPath);
        }

        private void CopyInfFolderSecurityBuffer()
        {
            var security = T.Self.GetWin32Security();
            try
            {
                // The new folder takes the inf folder's security specialized for the future
                // machine SID; on failure only a warning is logged and cleaning continues.
                security.CopyAndSpecializeFileSecurity(windowsInfPath, retiredInfPathInDataDir, futureSystem.MachineSid);
            }
            catch (SecurityWrapperException e)
            {
                logger.WarnFormat("Failed to copy security buffer from {0} to {1}, error {2}", windowsInfPath, retiredInfPathInDataDir, e);
            }
        }

        private HashSet<Signature> CollectOemInfSignatures(IImageIngredients baseIngredients, IImageIngredients[] layerIngredients)
        {
            var result = CollectOemInfSignatures(baseIngredients.Manifest);
            foreach (var layerIngredient in layerIngredients)
            {
                var ingredients = (ImageIngredients)layerIngredient;
                result.UnionWith(CollectOemInfSignatures(ingredients.Manifest));
            }

            return result;
        }

        private void CalculateSignaturesToDelete()
        {
            var previous = CollectOemInfSignatures(catalog.ImageIngredients.PreviousImage, catalog.ImageIngredients.PreviousLayers);
            var current = CollectOemInfSignatures(catalog.ImageIngredients.NewImage, catalog.ImageIngredients.NewLayers);

            // Previous minus current: with previous {s1,s2} and current {s2,s3}, only s1 is
            // retired.
            signaturesToDelete.UnionWith(previous);
            signaturesToDelete.ExceptWith(current);
        }

        private HashSet<Signature> CollectOemInfSignatures(IStreamingManifest manifest)
        {
            var signatures = new HashSet<Signature>();
            foreach (var node in manifest)
            {
                // Only direct children of the inf folder count; files in subfolders are ignored.
                if (!PathUtils.IsDirectChild(node.Path, windowsInfPath))
                    continue;
                
                var fileEntry = AsOemInfNode(node);
                if (fileEntry != null)
                    signatures.Add(fileEntry.DataSignature);
            }

            return signatures;
        }

        private static FileEntry AsOemInfNode(ManifestNode node)
        {
            if (node.Type != EntryType.File)
                return null;
            
            var fileNode = (FileEntry) node;
            if (!IsOemInfFilename(fileNode.Name))
                return null;

            return fileNode;
        }

        private void MoveInfs()
        {
            var infsToMove = CollectCurrentInfs();

            foreach (var signatureToDelete in signaturesToDelete)
            {
                // Retired signatures with no file in the new local manifest are skipped.
                if (infsToMove.ContainsKey(signatureToDelete))
                    MoveInf(infsToMove[signatureToDelete]);
            }
        }

        private Dictionary<Signature, FileEntry> CollectCurrentInfs()
        {
            // Keyed by content signature; when two INFs share a signature the later node
            // overwrites the earlier, so only one of them is moved.
            var signaturesToInfs = new Dictionary<Signature, FileEntry>();

            foreach (var node in catalog.NewLocalManifest)
            {
                if (!PathUtils.IsDirectChild(node.Path, windowsInfPath))
                    continue;

                var fileEntry = AsOemInfNode(node);
                if (fileEntry != null)
                    signaturesToInfs[fileEntry.DataSignature] = fileEntry;
            }

            return signaturesToInfs;
        }

        private void MoveInf(FileEntry fileEntry)
        {
            var oldInfPath = fileEntry.Path;
            var infName = PathUtils.FileName(oldInfPath);
            var newInfPath = PathUtils.FullPath(retiredInfPath, infName);
            // Example: ...\inf\oem7.inf moves to the retired folder as oem7.inf, while
            // ...\inf\oem7.pnf and oem7.cat under the system CatRoot folder are queued for
            // deletion.
            var oldPnfPath = ToPnf(oldInfPath);
            var oldCatPath = ToCat(infName);

            logger.InfoFormat("MoveInf depositing move for {0} to {1} and delete for {2}", oldInfPath, newInfPath, oldPnfPath);
            pivotDrafter.MoveFileAfterBoot(oldInfPath, newInfPath);
            pivotDrafter.DeleteAfterBoot(oldPnfPath);
            pivotDrafter.DeleteAfterBoot(oldCatPath);
            
            MovedInfs.Add(infName);
        }

        private string ToCat(string infName)
        {
            var catName = PathUtils.ChangeExtension(infName, "cat");
            return PathUtils.FullPath(futureSystem.SystemDirectory,
                "CatRoot\\{F750E6C3-38EE-11D1-85E5-00C04FC295EE}", catName);
        }

        private static string ToPnf(string path)
        {
            return PathUtils.ChangeExtension(path, "pnf");
        }

        private static bool IsOemInfFilename(string filename)
        {
            // Lowercasing makes both checks case-insensitive: OEM7.INF passes, oem7.pnf and
            // setup.inf do not.
            var filenameInLowerCase = filename.ToLowerInvariant();

            if (!filenameInLowerCase.StartsWith("oem"))
                return false;

            if (!filenameInLowerCase.EndsWith(".inf"))
                return false;

            return true;
        }

        private static bool IsImageChangeOperation(CommitOperation operation)
        {
            // Only DownloadImage and Rebase count; any other operation makes Clean return an empty
            // list.
            return operation == CommitOperation.DownloadImage || operation == CommitOperation.Rebase;
        }
    }
}
