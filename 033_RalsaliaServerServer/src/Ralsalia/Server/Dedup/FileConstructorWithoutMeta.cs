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

namespace Ralsalia.Server.Dedup
{
    /// <summary>
    /// Puts the files of an upload together in the CVD's temp area. The server keeps metadata by
    /// signature, apart from the files: a file is one component, its data, and metadata that
    /// arrives goes to the SIS and the metadata cache. Data that arrives for one path is copied to
    /// the other paths of the upload with the same content, and metadata counts for every path
    /// with the same meta signature. The construction tracer records what arrived (the resume
    /// state of the upload); the server tracer follows the files still under way.
    /// </summary>
    public class FileConstructorWithoutMeta : IFileConstructor
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(FileConstructorWithoutMeta));

        private readonly IFileSystem tempFileSystem;
        private readonly IInternalDedupDictionary internalDedupDictionary;
        private readonly UnifiedSingleComponentTracer constructionTracer;
        private readonly UnifiedSingleComponentTracer serverTracer;
        private readonly INetEnvironment netEnvironment;
        private readonly IDedupIndex dedupIndex;
        private readonly IMetaDataCache metaDataCache;

        /// <summary>
        /// Keyed by the signature of the path; access under a lock on the dictionary.
        /// </summary>
        private readonly Dictionary<Signature, FilePartsTracer.FileState> fileStates = new Dictionary<Signature, FilePartsTracer.FileState>();
        private readonly Dictionary<string, UploadPartiallySucceededInfo> skippedFileList = new Dictionary<string, UploadPartiallySucceededInfo>();

        public FileConstructorWithoutMeta(IFileSystem tempFileSystem, IInternalDedupDictionary internalDedupDictionary,
            UnifiedSingleComponentTracer constructionTracer, UnifiedSingleComponentTracer serverTracer,
            IStoppableQueueStatus shouldStop, INetEnvironment netEnvironment, IDedupIndex dedupIndex, IMetaDataCache metaDataCache)
        {
            this.tempFileSystem = tempFileSystem;
            this.internalDedupDictionary = internalDedupDictionary;
            this.constructionTracer = constructionTracer;
            this.serverTracer = serverTracer;
            this.netEnvironment = netEnvironment;
            this.dedupIndex = dedupIndex;
            this.metaDataCache = metaDataCache;
        }

        public void MarkDataNotNeeded(FileProperties properties)
        {
            DataArrived(properties, false);
        }

        public void MarkMetaNotNeeded(FileProperties properties)
        {
            Update(properties.path, state => state.MarkMetaArrived());
        }

        public void SkipData(FileProperties properties, int ioErrorCode)
        {
            AddSkippedFile(ioErrorCode, properties.path);
            DataArrived(properties, true);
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
        /// Files are written in full in the temp area.
        /// </summary>
        public bool IsVirtualFile(FileProperties properties)
        {
            return false;
        }

        public void HandleDataPartArrived(FileProperties properties)
        {
            HandleDataDuplicates(properties, false);
            DataArrived(properties, false);
        }

        public void HandleDataPartArrivedAndSkip(FileProperties properties, int ioErrorCode)
        {
            AddSkippedFile(ioErrorCode, properties.path);
            HandleDataDuplicates(properties, true);
            DataArrived(properties, true);
        }

        /// <summary>
        /// The metadata is kept by its signature; the files and directories of the upload that
        /// share it need it no more.
        /// </summary>
        public void HandleMetaPartArrived(FileProperties properties, bool isDir, MetaData metaData)
        {
            dedupIndex.InsertMetaToSis(properties, metaData);
            if (metaDataCache != null)
            {
                metaDataCache.Add(properties.signature, metaData);
            }
            Update(properties.path, state => state.MarkMetaArrived());

            string path;
            EntryType type;
            while (null != (path = internalDedupDictionary.GetNextMetaInternalDedup(properties.signature, out type)))
            {
                Update(path, state => state.MarkMetaArrived());
            }
        }

        /// <summary>
        /// Metadata is never set on the files, so none waits for their data.
        /// </summary>
        public MetaData MarkMetaPartArrivedBeforeDataSet(FileProperties properties)
        {
            return null;
        }

        public void MarkDataPartValidated(FileProperties properties)
        {
            Update(properties.path, state => state.MarkDataValidated());
            constructionTracer.ReportPartValidated(properties);
            serverTracer.ReportPartValidated(properties);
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
        /// True only when the upload succeeded, nothing was left in the dedup dictionary and both
        /// tracers saw every file they followed arrive.
        /// </summary>
        public bool Stop(ServerError status)
        {
            bool ret = internalDedupDictionary.Clean();
            ret &= constructionTracer.Stop(status.IsSuccess);
            ret &= serverTracer.Stop(status.IsSuccess);
            if (!ret || !status.IsSuccess)
            {
                logger.DebugFormat("{0} was stopped with status {1}, all files constructed: {2}", typeof(FileConstructorWithoutMeta).Name, status, ret);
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

        /// <summary>
        /// Copies the arrived data to every other path of the upload with the same content; when
        /// the data was skipped, so are its copies.
        /// </summary>
        private void HandleDataDuplicates(FileProperties properties, bool skip)
        {
            string path;
            while (null != (path = internalDedupDictionary.GetNextDataInternalDedup(properties.signature)))
            {
                if (StringUtils.EndsWithIgnoreCase(path, properties.path))
                {
                    continue;
                }
                var copy = new FileProperties { path = path, signature = properties.signature, size = properties.size, type = properties.type };
                if (skip)
                {
                    AddSkippedFile(0, path);
                    DataArrived(copy, true);
                    continue;
                }
                try
                {
                    logger.TraceFormat("Creating a data internal-manifest duplicate, source is {0}, destination is {1}", properties.path, path);
                    tempFileSystem.CopyFile(properties, path);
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
                    DataArrived(copy, true);
                    continue;
                }
                DataArrived(copy, false);
            }
        }

        /// <summary>
        /// A copy that failed with an I/O error the partial-success rules accept is skipped rather
        /// than failing the upload.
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
        /// The file's one component is there: both tracers learn it, and let go of the file.
        /// </summary>
        private void DataArrived(FileProperties properties, bool skipped)
        {
            Update(properties.path, state => state.MarkDataArrived());
            constructionTracer.ReportPartArrived(properties);
            constructionTracer.DisposeResource(properties, skipped);
            serverTracer.ReportPartArrived(properties);
            serverTracer.DisposeResource(properties, skipped);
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
                Signature signature = FilePartsTracer.PathToSignature(path);
                FilePartsTracer.FileState state;
                if (!fileStates.TryGetValue(signature, out state))
                {
                    state = new FilePartsTracer.FileState();
                    fileStates.Add(signature, state);
                }
                action(state);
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
    }
}
