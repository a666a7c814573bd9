using System;
using System.Collections.Generic;
using System.Linq;
using Ralsalia.Common;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Signatures;
using Ralsalia.Server.Common.BackRunner.Scanners;
using Ralsalia.Server.Common.BackRunner.Tasks.TasksSerializableState;
using Ralsalia.Server.Common.Entities;
using Ralsalia.Server.Common.Environments;

namespace Ralsalia.Server.Common.BackRunner.Drivers
{
    /// <summary>
    /// Imports the drivers of a source folder into the driver library. Each setup (.inf) file's
    /// driver is added to the task's library folder (or, keeping the folder structure, to the
    /// sub-folder of the same path); a driver the library already has (same setup file signature)
    /// is only added to the folder. The files of a new driver's folder are copied once per folder,
    /// under a new logical id, to "ServiceFiles\Drv\&lt;logical id&gt;" with their manifest. A setup
    /// file that fails is listed in the task's bad paths, and the import goes on.
    /// </summary>
    public class ImportDriverScanner : IScanEventHandler, IScanLister
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(ImportDriverScanner));

        private readonly IServerCommonEnvironment environment;
        private readonly IReadOnlyFileSystem source;
        private readonly IInfSignatureCalc signatureCalc;
        private readonly DriverParser driverParser;
        private readonly ImportDriversSerializedState state;
        private readonly Func<string, Signature> generateNewLogicalId;
        private readonly long serializedId;
        private readonly InfScanLister lister;

        public ImportDriverScanner(IServerCommonEnvironment environment, IReadOnlyFileSystem source, IInfSignatureCalc signatureCalc,
                                   DriverParser driverParser, ImportDriversSerializedState state, Func<string, Signature> generateNewLogicalId,
                                   long serializedId)
        {
            this.environment = environment;
            this.source = source;
            this.signatureCalc = signatureCalc;
            this.driverParser = driverParser;
            this.state = state;
            this.generateNewLogicalId = generateNewLogicalId;
            this.serializedId = serializedId;
            lister = new InfScanLister(source, state.sourceRoot);
        }

        public IEnumerable<FileEntryInfo> EnumerateEntries(string path)
        {
            return lister.EnumerateEntries(path);
        }

        public void OnScanStart()
        {
        }

        public void OnScanDirStart(string path, FileEntryInfo fileEntryInfo)
        {
        }

        public void OnScanDirFinish(string path)
        {
        }

        public void OnScanEnd()
        {
            logger.InfoFormat("Driver import task {0} done: {1} drivers imported, {2} setup files failed", serializedId, state.numOfImportedInfs, state.badInfPaths.Count);
        }

        public void OnScanFile(string path, FileEntryInfo fileEntryInfo, IQueueStatus queueStatus)
        {
            try
            {
                Import(path);
                state.numOfImportedInfs++;
            }
            catch (Exception e)
            {
                if (e.IsExceptionFatal())
                {
                    throw;
                }
                logger.Warn(string.Format("Failed to import the driver of {0}", path), e);
                state.badInfPaths.Add(path);
            }
        }

        private static string GetDirectory(string path)
        {
            int separator = path.LastIndexOf('\\');
            return separator < 0 ? string.Empty : path.Substring(0, separator);
        }

        private void Import(string infPath)
        {
            string fullPath = StringUtils.ConcatPath(state.sourceRoot, infPath);
            string directory = GetDirectory(infPath);
            Signature signature = signatureCalc.CalculateSignature(fullPath);
            bool known = environment.Storage.RunQuery(s => environment.CommonStorageOperations.GetDriverBySignature(s, signature) != null);
            Driver parsed = null;
            if (!known)
            {
                parsed = driverParser.Parse(fullPath);
                if (state.logicalId.IsNull || !string.Equals(state.logicalBasePath, directory, StringComparison.OrdinalIgnoreCase))
                {
                    CopyDriverFiles(directory, generateNewLogicalId(directory));
                }
                parsed.LogicalId = state.logicalId;
                parsed.Signature = signature;
                parsed.ImportDate = state.importTimeStamp;
            }
            environment.Storage.RunUpdate(s =>
            {
                Driver driver = environment.CommonStorageOperations.GetDriverBySignature(s, signature);
                if (driver == null)
                {
                    driver = parsed;
                    s.Save(driver);
                }
                FolderId folderId = state.keepFolderStructure && directory.Length > 0
                    ? environment.CommonStorageOperations.CreateOrGetFolderByPath(s, directory, state.folderId)
                    : state.folderId;
                Folder folder = environment.CommonStorageOperations.GetFolders(s, new[] { folderId }).Single();
                folder.Drivers.Add(driver);
                driver.Folders.Add(folder);
            });
        }

        /// <summary>
        /// Copies the folder's files (and its sub-folders') to the service files and writes their
        /// manifest, its paths on drive C as the driver download mounts them.
        /// </summary>
        private void CopyDriverFiles(string directory, Signature logicalId)
        {
            IFileSystem serviceFiles = environment.VolumeMounter.MountDedupFileSystem(environment.ServiceFilesVolume);
            string target = StringUtils.ConcatPath(@"ServiceFiles\Drv", logicalId.ToNormalizedString());
            var manifest = new Manifest();
            CopyDirectory(serviceFiles, directory, target, string.Empty, manifest.AddVolume("C"));
            manifest.SignManifest();
            ManifestUtils.WriteManifest(manifest, serviceFiles, StringUtils.ConcatPath(target, StaticUtils.GetDriverManifestPath(logicalId)));
        }

        private void CopyDirectory(IFileSystem serviceFiles, string sourceDir, string target, string relative, EntryContainer node)
        {
            string sourcePath = StringUtils.ConcatPath(sourceDir, relative);
            foreach (FileEntryInfo entry in source.EnumerateDirectoryContents(sourcePath).ToList())
            {
                string entryRelative = StringUtils.ConcatPath(relative, entry.Name);
                if (entry.IsDir)
                {
                    CopyDirectory(serviceFiles, sourceDir, target, entryRelative, node.AddDirectoryEntry(entry.Name));
                    continue;
                }
                StaticUtils.CopyFileIntoManifest(source, new FileProperties { path = StringUtils.ConcatPath(sourceDir, entryRelative), type = FileType.PlainData },
                    serviceFiles, new FileProperties { path = StringUtils.ConcatPath(target, entryRelative), type = FileType.PlainData }, node.AddFileEntry(entry.Name));
            }
        }
    }
}
