using System;
using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.Signatures;
using Ralsalia.Common.Dedup;

namespace Ralsalia.Net.Dedup
{
    /// <summary>
    /// Module responsible for constructing the downloaded files and their meta
    /// </summary>
    public class UpdatedFileConstructor : IUpdatedFileConstructor
    {
        #region members

        /// <summary>
        /// Tracks which parts of each signature have arrived and been validated; its Sync object
        /// guards the arrival reports made while constructing files.
        /// </summary>
        protected readonly UpdatedFilePartsTracer filePartsTracer;
        private readonly UpdatedFileConstructionCompleted fileConstructionCompleted;
        private readonly IFileInfoCache fileInfoCache;
        private readonly IFileCreator writeableFileSystem;
        private readonly INetEnvironment netEnvironment;
        private readonly IStoppableQueueStatus shouldStop;
        private readonly IInternalDedupDictionary internalDedupDictionary;
        /// <summary>
        /// Maps each path to its first recorded I/O error. A path listed here never gets the
        /// construction-completed callback. Access it under a lock on the dictionary itself.
        /// </summary>
        protected readonly Dictionary<String, UploadPartiallySucceededInfo> skippedFileList = new Dictionary<String, UploadPartiallySucceededInfo>();

        private static readonly ILogger logger = LogFactory.GetLogger(typeof(UpdatedFileConstructor));

        #endregion

        public UpdatedFileConstructor(UpdatedFilePartsTracer filePartsTracer, IFileInfoCache fileInfoCache, IFileCreator writeableFileSystem, INetEnvironment netEnvironment, IStoppableQueueStatus shouldStop, UpdatedFileConstructionCompleted fileConstructionCompleted, IInternalDedupDictionary internalDedupDictionary)
        {
            this.filePartsTracer = filePartsTracer;
            this.fileConstructionCompleted = fileConstructionCompleted;
            this.internalDedupDictionary = internalDedupDictionary;
            this.shouldStop = shouldStop;
            this.writeableFileSystem = writeableFileSystem;
            this.netEnvironment = netEnvironment;
            this.fileInfoCache = fileInfoCache;
        }

        #region IUpdatedFileConstructor Implementation

        /// <summary>
        /// Data that is not needed still counts as arrived. Otherwise the tracer would keep waiting
        /// for a part that will never be written.
        /// </summary>
        public void MarkDataNotNeeded(String path, Signature signature, bool isMeta)
        {
            filePartsTracer.ReportFilePartHasArrived(signature).Commit();
            InvokeFileConstructionCompletedCallbackOnLastPartArrived(path, signature, isMeta);
        }

        /// <summary>
        /// The part is reported as arrived before the path is marked skipped, so the tracer can
        /// still finish this signature.
        /// </summary>
        public void SkipData(String path, Signature signature, int ioErrorCode)
        {
            filePartsTracer.ReportFilePartHasArrived(signature).Commit();
            AddSkippedFile(ioErrorCode, path);
        }

        public bool IsDataNeeded(Signature signature)
        {
            return !filePartsTracer.IsDataPartArrived(signature);
        }

        public void HandleDataPartArrived(String path, Signature signature, bool isMeta, long size)
        {
            HandleDataPartArrived(path, signature, isMeta, size, false);
            DisposeResourceIfUnnecessary(path);
        }

        /// <summary>
        /// The path is added to the skipped list first. That way the completion check inside
        /// HandleDataPartArrived already sees it and does not fire the callback.
        /// </summary>
        public void HandleDataPartArrivedAndSkip(String path, Signature signature, bool isMeta, long size, int ioErrorCode)
        {
            AddSkippedFile(ioErrorCode, path);
            HandleDataPartArrived(path, signature, isMeta, size, true);
            DisposeResourceIfUnnecessary(path);
        }

        public void DataPartValidated(Signature signature)
        {
            filePartsTracer.DataPartValidated(signature);
        }

        public bool IsDataValidated(Signature signature)
        {
            return filePartsTracer.IsDataPartValidated(signature);
        }

        public bool IsDownloaded(Signature signature)
        {
            return filePartsTracer.IsAllPartsArrived(signature);
        }

        /// <summary>
        /// Callback to be called when we are stopping.
        /// Cleans the internal dedup dictionary and stops the file parts tracer.
        /// </summary>
        public bool Stop(ServerError status)
        {
            // The result is false if either cleanup step fails, and both steps always run because
            // &= does not short-circuit.
            bool ret = true;

            ret &= internalDedupDictionary.Clean();

            /*
                * Do not clear metadata tracer,
                * we use it to inform the BadFileNotifier to stop waiting for a definitive answer (in progress).
                * the metadata tracer is cleaned when the sync ends.
                */
            ret &= filePartsTracer.Stop(status.IsSuccess);

            if (!ret)
            {
                logger.DebugFormat("FileConstructor was stopped while not all files have been constructed.");
            }

            // A failed status always gives false, even when every cleanup step succeeded.
            if (!status.IsSuccess)
            {
                // Set the result to false (also in case we managed to construct all files)
                ret = false;

                logger.DebugFormat("{0} was stopped with status {1}", typeof(UpdatedFileConstructor).Name, status);
            }

            return ret;
        }

        /// <summary>
        /// Drains every pending duplicate path for the signature. Afterwards the dictionary no
        /// longer holds them, so a second call with the same signature returns an empty list.
        /// </summary>
        public IList<string> PopDuplicationList(Signature sourceSignature, SignatureMismatchType signatureMismatchType)
        {
            IList<string> ret = new List<string>();
            switch (signatureMismatchType)
            {
                case SignatureMismatchType.DataSignatureMismatch:
                    {
                        string currentPath;
                        // GetNextDataInternalDedup returns null once nothing is left for this
                        // signature; that ends the loop.
                        while (null != (currentPath = internalDedupDictionary.GetNextDataInternalDedup(sourceSignature)))
                        {
                            ret.Add(currentPath);
                        }
                        break;
                    }
                case SignatureMismatchType.MetaDataSignatureMismatch:
                    {
                        string currentPath;
                        EntryType currentPathEntryType;
                        while (null != (currentPath = internalDedupDictionary.GetNextMetaInternalDedup(sourceSignature, out currentPathEntryType)))
                        {
                            ret.Add(currentPath);
                        }
                        break;
                    }
                default:
                    // Only data and meta mismatches have duplicate lists; any other mismatch type
                    // is rejected.
                    throw new ArgumentException("Unexpected Signature Mismatch Type");
            }
            return ret;
        }

        /// <summary>
        /// Returns the live dictionary rather than a copy, and does not empty it despite the name.
        /// </summary>
        public Dictionary<String, UploadPartiallySucceededInfo> PopSkippedList()
        {
            return skippedFileList;
        }

        /// <summary>
        /// Hook for writer stream based implementation
        /// </summary>
        /// <param name="path"></param>
        protected virtual void DisposeResourceIfUnnecessary(string path)
        {
        }

        #endregion

        #region utils

        private void AddSkippedFile(int ioErrorCode, String path)
        {
            lock (skippedFileList)
            {
                // Only the first error code for a path is kept; later skips of the same path are
                // ignored.
                if (!skippedFileList.ContainsKey(path))
                {
                    skippedFileList[path] = new UploadPartiallySucceededInfo(ioErrorCode, path);
                }
            }
        }

        private void InvokeFileConstructionCompletedCallbackOnLastPartArrived(string path, Signature signature, bool isMeta)
        {
            // Reads the dictionary without the lock that AddSkippedFile takes.
            if (!skippedFileList.ContainsKey(path) && fileConstructionCompleted != null)
            {
                fileConstructionCompleted(signature, isMeta);
            }
        }

        private void HandleDataPartArrived(String path, Signature signature, bool isMeta, long size, bool skipFileSystemActions)
        {
            // When skipping, the cache is left untouched, but duplicates and arrival are still
            // processed so the tracer stays consistent.
            if (!skipFileSystemActions)
            {
                if (isMeta)
                {
                    fileInfoCache.SetMetaSignature(writeableFileSystem.Id, path, signature);
                }
                else
                {
                    fileInfoCache.SetFileDataInfo(writeableFileSystem.Id, path, signature, size);
                }
            }

            // Duplicates are handled before the source part is reported as arrived.
            HandleDuplicates(path, signature, isMeta, size, skipFileSystemActions);

            // The data part has arrived (but it may not be valid)
            lock (filePartsTracer.Sync)
            {
                filePartsTracer.ReportFilePartHasArrived(signature).Commit();
            }
            InvokeFileConstructionCompletedCallbackOnLastPartArrived(path, signature, isMeta);
        }

        /// <summary>
        /// Writes every internal-dedup copy of the signature. Each path is removed from the
        /// dictionary as it is read, so a path is handled at most once.
        /// </summary>
        private void HandleDuplicates(string sourcePath, Signature signature, bool isMeta, long size, bool skipFileSystemActions)
        {
            try
            {
                // Registers this as a stoppable task; the finally block always unregisters it,
                // including on an early return or an exception.
                if (shouldStop != null)
                {
                    shouldStop.StoppableTaskStarted(this);
                }

                // Get the paths for where we need to write the data
                if (isMeta)
                {
                    /*
                     * each path is taken from the internal manifest dictionary and removed from it so that
                     * it's not part of the next folders to scan
                     * in case of a nested dir, we come up with both nested folders and the root folder
                     * in this case we'll first visit the root folder and then the nested folder.. the nested folder will not be found since
                     * it was removed during the root folder visit
                     */
                    String path;
                    EntryType type;
                    while (null != (path = internalDedupDictionary.GetNextMetaInternalDedup(signature, out type)))
                    {
                        // On a stop request the loop returns at once. Paths not yet read stay in
                        // the dictionary, and paths already read are neither copied nor reported.
                        if (shouldStop != null && shouldStop.TerminateTaskIfShouldStop(this))
                        {
                            logger.Debug("HandleMetaDuplicates stopped mid work due to disconnect.");
                            return;
                        }

                        //check if hardlink copy requested to itself by copy all instances except the original one (known by the downloader).
                        if (StringUtils.EndsWithIgnoreCase(path, sourcePath))
                        {
                            logger.VerboseFormat("Skipping copy of the source to itself, path: {0}", path);
                            continue;
                        }

                        // Meta duplicates only update the cache and report arrival; no file-system
                        // copy is made for them.
                        fileInfoCache.SetMetaSignature(writeableFileSystem.Id, path, signature);

                        // The meta file has arrived (but it may not be valid)
                        lock (filePartsTracer.Sync)
                        {
                            // Each duplicate adds one arrival report for the same signature, so
                            // the tracer counts one arrival per instance.
                            filePartsTracer.ReportFilePartHasArrived(signature).Commit();
                        }
                        InvokeFileConstructionCompletedCallbackOnLastPartArrived(path, signature, isMeta);
                    }
                }
                else
                {
                    String path;
                    while (null != (path = internalDedupDictionary.GetNextDataInternalDedup(signature)))
                    {
                        if (shouldStop != null && shouldStop.TerminateTaskIfShouldStop(this))
                        {
                            logger.Debug("HandleDataDuplicates stopped mid work due to disconnect.");
                            return;
                        }

                        //check if hardlink copy requested to itself by copy all instances except the original one (known by the downloader).
                        if (StringUtils.EndsWithIgnoreCase(path, sourcePath))
                        {
                            logger.VerboseFormat("Skipping copy of the source to itself, path: {0}", path);
                            continue;
                        }

                        try
                        {
                            if (skipFileSystemActions)
                            {
                                logger.TraceFormat(
                                    "Skip creating a data internal-manifest duplicate, source is {0}, destination is {1}",
                                    sourcePath, path);
                                // Error code 0 marks a duplicate skipped only because its source
                                // was skipped, not because of an I/O error of its own.
                                AddSkippedFile(0, path);
                            }
                            else
                            {
                                logger.TraceFormat("Creating a data internal-manifest duplicate, source is {0}, destination is {1}",
                                                   sourcePath, path);
                                try
                                {
                                    writeableFileSystem.CopyFile(
                                        new FileProperties { path = sourcePath, signature = signature, size = size, type = FileType.PlainData }, path);
                                    fileInfoCache.SetFileDataInfo(writeableFileSystem.Id, path, signature, size);
                                }
                                catch (Exception e)
                                {
                                    // Both paths are attached to the exception before any rethrow,
                                    // so handlers further up can tell which copy failed.
                                    e.Data["sourcePath"] = sourcePath;
                                    e.Data["dstPath"] = path;
                                    if (!SkipExceptionOnFileCreationIfPossible(path, e))
                                        throw;
                                }
                            }

                            // Runs after a successful copy and also after a copy skipped by
                            // pattern. In the skipped case the path is already in the list, so no
                            // callback fires.
                            InvokeFileConstructionCompletedCallbackOnLastPartArrived(path, signature, isMeta);
                        }
                        catch (FileAlreadyCreatedException ace)
                        {
                            logger.Debug("Skipping file intenal dedup", ace);
                            // skip - this file was already created thank to the dedup list prepared by the user.
                            // note that the InternalManifestDictionary cannot contains this entry, since
                            // otherwise this exception is not thrown.
                        }
                    }
                }
            }
            finally
            {
                if (shouldStop != null)
                {
                    shouldStop.StoppableTaskTerminated(this);
                }
            }
        }

        /// <summary>
        /// Returns true only when the exception carries an ioErrorCode and the partial-success
        /// logic accepts it for this path. In that case the path is recorded as skipped instead of
        /// failing.
        /// </summary>
        private bool SkipExceptionOnFileCreationIfPossible(string dstPath, Exception e)
        {
            if (!e.Data.Contains("ioErrorCode"))
                return false;

            // Assumes the stored value is a boxed int; any other type throws InvalidCastException.
            int ioErrorCode = (int)e.Data["ioErrorCode"];
            if (!netEnvironment.PartialSuccessLogic.ShouldBeCountedAsSuccess(ioErrorCode, dstPath))
                return false;

            logger.DebugFormat("Skipping {0} with I/O error code {1}, on matched pattern", dstPath, ioErrorCode);
            AddSkippedFile(ioErrorCode, dstPath);
            return true;
        }

        #endregion
    }
}
