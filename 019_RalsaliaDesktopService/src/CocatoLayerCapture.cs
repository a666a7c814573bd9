/*
 * Private helpers for capturing a layer, partial to the class that drives them. File and registry
 * objects are captured through LayerRecordingOperation and T.Self into paths resolved from
 * SpecialPath values. After capture, container characteristics are fetched and a macro expander is
 * created. Selected data-directory folders and files can then be copied onto a mounted virtual
 * disk, replacing what is there. Progress messages go back to the WCF caller's callback channel
 * when one exists.
 */
namespace Ralsalia.Desktop.Service
{
    using System;
    using System.ServiceModel;
    using Ralsalia.Common;
    using Ralsalia.Common.Logger;
    using Ralsalia.Common.Resources;
    using common = Ralsalia.Desktop.Common;


    public partial class CocatoLayerCapture
    {
        private readonly ILogger logger = LogFactory.GetLogger(typeof(CocatoLayerCapture));
        private readonly LayerRecordingOperation layerRecordingOperation = new LayerRecordingOperation();

        /// <summary>
        /// Reports progress first, then fetches container characteristics, then creates the macro
        /// expander.
        /// </summary>
        private void CaptureExtraPostCaptureObjects()
        {
            LogToCocatoConsole(CocatoMessages.CocatoCaptureContainerInfo);
            T.Self.GetContainer().CharacteristicsFetcher.FetchCharacteristics();

            T.Self.CreateMacroExpander();
        }

        /// <summary>
        /// The SpecialPath is turned into a concrete path, which together with the prefix is passed
        /// to the registry clone.
        /// </summary>
        private void CaptureAdditionalRegistry(SpecialPath targetPath, String outputFilePrefix)
        {
            logger.Trace("cocato capture: capture registry");
            LogToCocatoConsole(CocatoMessages.CocatoCaptureRegistry);

            String registryPath = T.Self.GetPathLore().GetPath(targetPath);
            T.Self.CloneCocatoAdditionalRegistry(registryPath, outputFilePrefix);
        }

        /// <summary>
        /// Resolves the SpecialPath and reports progress, then hands the concrete path to the
        /// string overload below.
        /// </summary>
        private void CaptureLayerObjects(SpecialPath targetPath, Action shimAction)
        {
            String outPath = T.Self.GetPathLore().GetPath(targetPath);

            LogToCocatoConsole(CocatoMessages.CocatoCaptureFile);
            this.CaptureLayerObjects(outPath, shimAction);
        }

        private void CopyDataDirContentsToVirtualDisk(string mountPoint)
        {
            logger.Trace("post capture: copy to virtual disk");
            // A null mount point means there is no virtual disk, so nothing is copied.
            if (mountPoint == null)
            {
                return;
            }
            // GetConfigBool throws if this key is absent from both configuration sources.
            if (T.Self.GetConfiguration().GetConfigBool("RunningCocatoPluginAsVirtualProcess"))
            {
                logger.Debug("mirage plugin running as virtual process, no need to copy WVI");
                return;
            }

            String dataDir = this.DataDirInVirtualDisk(mountPoint);
            // The existing copy is deleted first, so the clone replaces rather than merges with
            // earlier contents.
            T.Self.RecursiveDirectoryDelete(dataDir);
            this.CloneDataDirContents(dataDir);
        }

        private void CopyOfficeToken(SpecialPath path)
        {
            var officeTokensPath = T.Self.GetPathLore().GetPath(path);
            var sourcePath = PathUtils.FullPath(T.Self.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"microsoft\OfficeSoftwareProtectionPlatform");
            // CloneDirectory appends the source folder's name, so files land under the resolved
            // path in a child named OfficeSoftwareProtectionPlatform. A missing source is only
            // logged.
            CloneDirectory(sourcePath, officeTokensPath);
        }

        /// <summary>
        /// The parameter is the data directory on the virtual disk. The caller passes the result of
        /// DataDirInVirtualDisk.
        /// </summary>
        private void CloneDataDirContents(string dataDirOnVirtualDisk)
        {
            // Missing entries in either list are skipped by CloneDirectory and CloneFile, so a
            // partial set of sources still copies what exists.
            string[] foldersToClone = GetFoldersToClone();
            string[] filesToClone = GetFilesToClone();

            foreach (string source in foldersToClone)
            {
                this.CloneDirectory(source, dataDirOnVirtualDisk);
            }

            foreach (string sourcePath in filesToClone)
            {
                this.CloneFile(sourcePath, dataDirOnVirtualDisk);
            }
        }

        private static string[] GetFilesToClone()
        {
            return new[]
                {
                    T.Self.GetPathLore().GetPath(SpecialPath.OfficeUpgradeCounter),
                    T.Self.GetPathLore().GetPath(SpecialPath.OfficeRearmToken)
                };
        }

        private static string[] GetFoldersToClone()
        {
            return new[]
                        {
                            T.Self.GetPathLore().GetPath(SpecialPath.MirageLogDir),
                            T.Self.GetPathLore().GetPath(SpecialPath.MirageLogDeleted),
                            T.Self.GetPathLore().GetPath(SpecialPath.MachineData),
                            PathUtils.FullPath(T.Self.GetPathLore().GetPath(SpecialPath.DataDir), @"MirageInf"),
                            T.Self.GetPathLore().GetPath(SpecialPath.CocatoFileCapture),
                            T.Self.GetPathLore().GetPath(SpecialPath.CocatoRegistryCapture),
                        };
        }

        private void CloneDirectory(string sourcePath, string dataDirOnVirtualDisk)
        {
            if (!T.Self.GetWin32FileSystem().DirectoryExists(sourcePath))
            {
                logger.DebugFormat("copy directory {0}, not exist, do nothing", sourcePath);
                return;
            }

            // Each folder lands as a child named after its last path segment, for example
            // MachineData under the target data dir.
            var dirName = PathUtils.FileName(sourcePath);
            var targetPath = PathUtils.FullPath(dataDirOnVirtualDisk, dirName);
            logger.DebugFormat("copy directory {0} -> {1}", sourcePath, targetPath);

            T.Self.CloneDirectoryRecursively(sourcePath, targetPath);
        }

        private void CloneFile(string sourcePath, string dataDirOnVirtualDisk)
        {
            // Unlike a missing directory, a missing file is skipped without logging.
            if (!T.Self.GetWin32FileSystem().FileExists(sourcePath))
            {
                return;
            }

            var fileName = PathUtils.FileName(sourcePath);
            var targetPath = PathUtils.FullPath(dataDirOnVirtualDisk, fileName);
            T.Self.GetWin32FileSystem().CloneFileWithMeta(sourcePath, targetPath);
        }

        private String DataDirInVirtualDisk(String mountVolume)
        {
            var nativeDataDir = T.Self.GetPathLore().GetPath(SpecialPath.DataDir);
            var withoutVolume = PathUtils.PathWithoutVolume(nativeDataDir);

            var volumeDir = PathUtils.VolumeDirectory(nativeDataDir);
            // Joins the data dir's volume directory, the mount volume and the data dir's
            // volume-less path, so the data dir keeps its relative location under the mount.
            return PathUtils.FullPath(volumeDir, mountVolume, withoutVolume);
        }

        private void CaptureLayerObjects(String outPathDir, Action shimAction)
        {
            layerRecordingOperation.CaptureObjects(outPathDir, shimAction);
        }

        private void ForcePolicyIntoDeltaDisk()
        {
            T.Self.CopyDefaultPolicyToDataDir();
        }

        private void LogToCocatoConsole(String message)
        {
            // OperationContext.Current is null outside a WCF call; messages are then dropped
            // rather than failing the capture.
            if (OperationContext.Current != null)
            {
                var currentCallback = OperationContext.Current.GetCallbackChannel<common.ICocatoCaptureCallback>();
                if (currentCallback != null)
                {
                    currentCallback.LogMessage(message);
                }
            }
        }
    }
}
