using System;
using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.Dedup;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.Signatures;
using Ralsalia.Net;
using Ralsalia.Net.Dedup;

namespace Ralsalia.Agent
{
    /// <summary>
    /// Puts the files of an agent download together. A file is complete once its data and its
    /// metadata have both arrived or been found not needed; it is then reported through the
    /// completion callback, unless it was skipped. Data that arrives for one path is copied to the
    /// other paths of the download with the same content (the agent's manifest processing shares
    /// data only, every path gets its own metadata); metadata that comes before the data is kept
    /// until the data stream closes, so both are written together.
    /// </summary>
    public class FileConstructor : IFileConstructor
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(FileConstructor));

        private readonly IFileCreator writeableFileSystem;
        private readonly FileConstructionCompleted fileConstructionCompleted;
        private readonly IInternalDedupDictionary internalDedupDictionary;
        private readonly IFileInfoCache fileInfoCache;
        private readonly INetEnvironment netEnvironment;
        private readonly IDedupIndex dedupIndex;

        /// <summary>
        /// Keyed by the signature of the path; access under a lock on the dictionary.
        /// </summary>
        private readonly Dictionary<Signature, FilePartsTracer.FileState> fileStates = new Dictionary<Signature, FilePartsTracer.FileState>();
        private readonly Dictionary<string, MetaData> waitingMeta = new Dictionary<string, MetaData>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, UploadPartiallySucceededInfo> skippedFileList = new Dictionary<string, UploadPartiallySucceededInfo>();

        public FileConstructor(IFileCreator writeableFileSystem, FileConstructionCompleted fileConstructionCompleted,
            IInternalDedupDictionary internalDedupDictionary, IFileInfoCache fileInfoCache, INetEnvironment netEnvironment,
            IDedupIndex dedupIndex)
        {
            this.writeableFileSystem = writeableFileSystem;
            this.fileConstructionCompleted = fileConstructionCompleted;
            this.internalDedupDictionary = internalDedupDictionary;
            this.fileInfoCache = fileInfoCache;
            this.netEnvironment = netEnvironment;
            this.dedupIndex = dedupIndex;
        }

        public void MarkDataNotNeeded(FileProperties properties)
        {
            PartArrived(properties.path, true);
        }

        public void MarkMetaNotNeeded(FileProperties properties)
        {
            PartArrived(properties.path, false);
        }

        public void SkipData(FileProperties properties, int ioErrorCode)
        {
            AddSkippedFile(ioErrorCode, properties.path);
            PartArrived(properties.path, true);
        }

        public bool IsDataNeeded(FileProperties properties)
        {
            return !Read(properties.path, state => state.HaveData);
        }

        public bool IsMetaNeeded(FileProperties properties)
        {
            return !Read(properties.path, state => state.HaveMeta);
        }

        /// <summary>
        /// The agent writes every file in full.
        /// </summary>
        public bool IsVirtualFile(FileProperties properties)
        {
            return false;
        }

        public void HandleDataPartArrived(FileProperties properties)
        {
            fileInfoCache.SetFileDataInfo(writeableFileSystem.Id, properties.path, properties.signature, properties.GetSize());
            HandleDataDuplicates(properties, false);
            DataWritten(properties);
        }

        public void HandleDataPartArrivedAndSkip(FileProperties properties, int ioErrorCode)
        {
            AddSkippedFile(ioErrorCode, properties.path);
            HandleDataDuplicates(properties, true);
            PartArrived(properties.path, true);
        }

        /// <summary>
        /// A file's metadata is written at once when its data is there, and kept for the data
        /// stream otherwise; a directory's is written at once.
        /// </summary>
        public void HandleMetaPartArrived(FileProperties properties, bool isDir, MetaData metaData)
        {
            SetMeta(properties, isDir, metaData);
            fileInfoCache.SetMetaSignature(writeableFileSystem.Id, properties.path, properties.signature);
            dedupIndex.InsertMetaToSis(properties, metaData);
            PartArrived(properties.path, false);
        }

        public MetaData MarkMetaPartArrivedBeforeDataSet(FileProperties properties)
        {
            lock (waitingMeta)
            {
                MetaData metaData;
                if (waitingMeta.TryGetValue(properties.path, out metaData))
                {
                    waitingMeta.Remove(properties.path);
                }
                return metaData;
            }
        }

        public void MarkDataPartValidated(FileProperties properties)
        {
            Update(properties.path, state => state.MarkDataValidated());
        }

        public void MarkMetaPartValidated(FileProperties properties)
        {
            Update(properties.path, state => state.MarkMetaValidated());
        }

        public bool IsDataValidated(FileProperties properties)
        {
            return Read(properties.path, state => state.IsDataValidated);
        }

        public bool IsMetaValidated(FileProperties properties)
        {
            return Read(properties.path, state => state.IsMetaValidated);
        }

        public bool HasArrived(FileProperties properties)
        {
            return Read(properties.path, state => state.HaveData);
        }

        /// <summary>
        /// True only when the download succeeded, nothing was left in the dedup dictionary and every
        /// file got all its parts.
        /// </summary>
        public bool Stop(ServerError status)
        {
            bool ret = internalDedupDictionary.Clean();
            lock (fileStates)
            {
                foreach (var state in fileStates.Values)
                {
                    ret &= state.HaveAll;
                }
            }
            if (!ret || !status.IsSuccess)
            {
                logger.DebugFormat("{0} was stopped with status {1}, all files constructed: {2}", typeof(FileConstructor).Name, status, ret);
            }
            return ret && status.IsSuccess;
        }

        public IList<string> PopDuplicationList(Signature sourceSignature, SignatureMismatchType signatureMismatchType)
        {
            var ret = new List<string>();
            string path;
            switch (signatureMismatchType)
            {
                case SignatureMismatchType.DataSignatureMismatch:
                    while (null != (path = internalDedupDictionary.GetNextDataInternalDedup(sourceSignature)))
                    {
                        ret.Add(path);
                    }
                    break;
                case SignatureMismatchType.MetaDataSignatureMismatch:
                    EntryType type;
                    while (null != (path = internalDedupDictionary.GetNextMetaInternalDedup(sourceSignature, out type)))
                    {
                        ret.Add(path);
                    }
                    break;
                default:
                    throw new ArgumentException("Unexpected Signature Mismatch Type");
            }
            return ret;
        }

        public Dictionary<string, UploadPartiallySucceededInfo> PopSkippedList()
        {
            return skippedFileList;
        }

        private void SetMeta(FileProperties properties, bool isDir, MetaData metaData)
        {
            if (isDir)
            {
                writeableFileSystem.CreateDirectory(properties);
                writeableFileSystem.SetMetadata(properties, metaData);
                return;
            }
            lock (waitingMeta)
            {
                if (!HasArrived(properties))
                {
                    waitingMeta[properties.path] = metaData;
                    return;
                }
            }
            writeableFileSystem.SetMetadata(properties, metaData);
        }

        /// <summary>
        /// Copies the arrived data to every other path of the download with the same content; when
        /// the data was skipped, so are its copies.
        /// </summary>
        private void HandleDataDuplicates(FileProperties properties, bool skip)
        {
            string path;
            while (null != (path = internalDedupDictionary.GetNextDataInternalDedup(properties.signature)))
            {
                if (PathUtils.IsPathOnAVolume(path, properties.path))
                {
                    continue;
                }
                if (skip)
                {
                    AddSkippedFile(0, path);
                    PartArrived(path, true);
                    continue;
                }
                bool written = false;
                try
                {
                    logger.TraceFormat("Creating a data internal-manifest duplicate, source is {0}, destination is {1}", properties.path, path);
                    writeableFileSystem.CopyFile(properties, path);
                    fileInfoCache.SetFileDataInfo(writeableFileSystem.Id, path, properties.signature, properties.GetSize());
                    written = true;
                }
                catch (FileAlreadyCreatedException e)
                {
                    logger.Debug("Skipping file internal dedup", e);
                    continue;
                }
                catch (Exception e)
                {
                    e.Data["sourcePath"] = properties.path;
                    e.Data["dstPath"] = path;
                    if (!SkipExceptionOnFileCreationIfPossible(path, e))
                    {
                        throw;
                    }
                }
                if (written)
                {
                    DataWritten(new FileProperties { path = path, signature = properties.signature, size = properties.size, type = properties.type });
                }
                else
                {
                    PartArrived(path, true);
                }
            }
        }

        /// <summary>
        /// A copy that failed with an I/O error the partial-success rules accept is skipped rather
        /// than failing the download.
        /// </summary>
        private bool SkipExceptionOnFileCreationIfPossible(string dstPath, Exception e)
        {
            if (!e.Data.Contains("ioErrorCode"))
            {
                return false;
            }
            int ioErrorCode = (int)e.Data["ioErrorCode"];
            if (!netEnvironment.PartialSuccessLogic.ShouldBeCountedAsSuccess(ioErrorCode, dstPath))
            {
                return false;
            }
            AddSkippedFile(ioErrorCode, dstPath);
            return true;
        }

        /// <summary>
        /// Marks the data of a written file arrived and applies metadata that was kept for it;
        /// both happen under the lock SetMeta keeps metadata under, so none is left behind.
        /// </summary>
        private void DataWritten(FileProperties properties)
        {
            bool completed;
            MetaData late;
            lock (waitingMeta)
            {
                completed = MarkArrived(properties.path, true);
                late = MarkMetaPartArrivedBeforeDataSet(properties);
            }
            if (late != null)
            {
                writeableFileSystem.SetMetadata(properties, late);
            }
            NotifyCompleted(properties.path, completed);
        }

        private void PartArrived(string path, bool isData)
        {
            NotifyCompleted(path, MarkArrived(path, isData));
        }

        private bool MarkArrived(string path, bool isData)
        {
            lock (fileStates)
            {
                FilePartsTracer.FileState state = GetOrCreateFileState(path);
                bool hadAll = state.HaveAll;
                if (isData)
                {
                    state.MarkDataArrived();
                }
                else
                {
                    state.MarkMetaArrived();
                }
                return !hadAll && state.HaveAll;
            }
        }

        private void NotifyCompleted(string path, bool completed)
        {
            bool skipped;
            lock (skippedFileList)
            {
                skipped = skippedFileList.ContainsKey(path);
            }
            if (completed && !skipped && fileConstructionCompleted != null)
            {
                fileConstructionCompleted(path);
            }
        }

        private void AddSkippedFile(int ioErrorCode, string path)
        {
            lock (skippedFileList)
            {
                if (!skippedFileList.ContainsKey(path))
                {
                    skippedFileList[path] = new UploadPartiallySucceededInfo(ioErrorCode, path);
                }
            }
        }

        private void Update(string path, Action<FilePartsTracer.FileState> action)
        {
            lock (fileStates)
            {
                action(GetOrCreateFileState(path));
            }
        }

        private bool Read(string path, Func<FilePartsTracer.FileState, bool> property)
        {
            lock (fileStates)
            {
                FilePartsTracer.FileState state;
                return fileStates.TryGetValue(FilePartsTracer.PathToSignature(path), out state) && property(state);
            }
        }

        private FilePartsTracer.FileState GetOrCreateFileState(string path)
        {
            Signature signature = FilePartsTracer.PathToSignature(path);
            FilePartsTracer.FileState state;
            if (!fileStates.TryGetValue(signature, out state))
            {
                state = new FilePartsTracer.FileState();
                fileStates.Add(signature, state);
            }
            return state;
        }
    }
}
