/*
 * Finishes files for on-demand streaming, handling only the data side. When a file's data arrives,
 * its signature and size are cached for the source path. The data is then copied to each
 * destination registered for that path through AddDedupCopyInfo, and each copy is cached and
 * reported before the source path itself is reported complete. Validation state lives in
 * fileStates, keyed by a signature of the path string and read or written only under a lock on
 * that dictionary; dedupTargets has no lock. The other constructor members either throw
 * NotSupportedException or return fixed answers: data is always needed and metadata never is.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.Dedup;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Signatures;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Exceptions;
using Ralsalia.Net.Dedup;

namespace Ralsalia.Agent.Streaming
{
    public class OnDemandFileConstructor :
        IOnDemandFileConstructor
    {
        /// <summary>
        /// The key is OnDemandFileConstructor.PathToSignature(path), not the file's data signature.
        /// Two entries for one file therefore need the same path string.
        /// </summary>
        private readonly Dictionary<Signature, FilePartsTracer.FileState> fileStates =
            new Dictionary<Signature, FilePartsTracer.FileState>();
        private readonly IFileCreator writeableFileSystem;
        private readonly FileConstructionCompleted fileConstructionCompleted;
        /// <summary>
        /// This may be null. In that case the duplicate loop never checks for a stop request and
        /// always runs to the end.
        /// </summary>
        private readonly IStoppableQueueStatus shouldStop;
        /// <summary>
        /// The keys are source paths compared with the default string comparer, which is
        /// case-sensitive. A source registered as "\Docs\a.txt" is not found when data arrives for
        /// "\Docs\A.txt".
        /// </summary>
        private readonly Dictionary<string, CreateCopyInfo> dedupTargets =
            new Dictionary<string, CreateCopyInfo>();
        private readonly IFileInfoCache fileInfoCache;
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(OnDemandFileConstructor));

        /// <summary>
        /// The constructor stores its dependencies without null checks. Only shouldStop is tested
        /// for null later.
        /// </summary>
        public OnDemandFileConstructor(
            IFileCreator writeableFileSystem,
            FileConstructionCompleted fileConstructionCompleted,
            IStoppableQueueStatus shouldStop,
            IFileInfoCache fileInfoCache)
        {
            this.writeableFileSystem = writeableFileSystem;
            this.fileConstructionCompleted = fileConstructionCompleted;
            this.shouldStop = shouldStop;
            this.fileInfoCache = fileInfoCache;
        }

        /// <summary>
        /// A path must be registered before its data arrives, because HandleDataDuplicates indexes
        /// dedupTargets by that path and throws KeyNotFoundException when it is missing.
        /// Registering the same path twice throws ArgumentException from Dictionary.Add.
        /// </summary>
        public void AddDedupCopyInfo(string path, CreateCopyInfo copyInfo)
        {
            dedupTargets.Add(path, copyInfo);
        }

        #region IFileConstructor Interface

        /// <summary>
        /// This member and the other members that throw NotSupportedException are metadata, skip
        /// and virtual-file operations. Those are not handled on the on-demand path.
        /// </summary>
        public void MarkDataNotNeeded(FileProperties properties)
        {
            throw new NotSupportedException();
        }

        public void MarkMetaNotNeeded(FileProperties properties)
        {
            throw new NotSupportedException();
        }

        public void MarkVirtualMeta(string path, Signature metaSignature)
        {
            throw new NotSupportedException();
        }

        public void SkipData(FileProperties properties, int ioErrorCode)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Every file is treated as needing data and none as needing metadata, so callers only ever
        /// send data parts here.
        /// </summary>
        public bool IsDataNeeded(FileProperties properties)
        {
            return true;
        }

        public bool IsMetaNeeded(FileProperties properties)
        {
            return false;
        }

        public bool IsVirtualFile(FileProperties properties)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// The source path is cached before its duplicates are written, and its own completion
        /// callback runs only after the duplicate loop returns. If the path has no dedupTargets
        /// entry, the exception from the lookup means the callback is never reached.
        /// </summary>
        public void HandleDataPartArrived(FileProperties properties)
        {
            fileInfoCache.SetFileDataInfo(
                writeableFileSystem.Id,
                properties.path,
                properties.signature,
                properties.GetSize());

            HandleDataDuplicates(properties);

            // Notify parent about end of management
            fileConstructionCompleted(properties.path);
        }

        private void HandleDataDuplicates(FileProperties properties)
        {
            // Registration with the stop queue brackets the whole loop, and the finally block
            // below releases it.
            if (shouldStop != null)
            {
                shouldStop.StoppableTaskStarted(this);
            }

            try
            {
                // The lookup uses the exact source path string. The loop visits the copies in the
                // order stored in the CreateCopyInfo.
                foreach (CreateCopyInfoElement copy in this.dedupTargets[properties.path].Copies)
                {
                    string destination = copy.Path;

                    // Stop the construction for all the copies once a stop was requested.
                    if (shouldStop != null && shouldStop.TerminateTaskIfShouldStop(this))
                    {
                        logger.Debug("HandleDataDuplicates stopped mid work due to disconnect.");
                        // Destinations already handled keep their cache entries and callbacks. The
                        // remaining destinations are left without either.
                        return;
                    }

                    // When streaming a single file, the source might also be
                    // included in the list of destinations.
                    if (PathUtils.IsPathOnAVolume(destination, properties.path))
                    {
                        // This is a case-insensitive suffix match. For example, source
                        // "\Docs\a.txt" skips destination "C:\Docs\A.TXT", but not a destination
                        // in another folder such as "C:\Other\Docs\a.txt".
                        logger.VerboseFormat("Skipping copy of the source to itself, path: {0}", destination);
                        // Skipping the source here also avoids a second cache update and a second
                        // completion callback for it.
                        continue;
                    }

                    logger.TraceFormat(
                        "Creating a data internal-manifest duplicate, " +
                        "source is {0}, destination is {1}",
                        properties.path,
                        destination);

                    try
                    {
                        // The cache update and completion callback for a destination run only
                        // after CopyFile returns. If the copy fails, neither is recorded for that
                        // destination.
                        this.writeableFileSystem.CopyFile(properties, destination);

                        this.fileInfoCache.SetFileDataInfo(
                            this.writeableFileSystem.Id,
                            destination,
                            properties.signature,
                            properties.GetSize());

                        // Notify parent about end of management
                        this.fileConstructionCompleted(destination);
                    }
                    catch (FileAlreadyCreatedException exception)
                    {
                        // Only that destination is skipped, with no cache update and no callback.
                        // The loop moves on to the next copy.
                        logger.Debug("Skipping file intenal dedup", exception);
                    }
                }
            }
            finally
            {
                // The finally block runs on a normal finish, on the early return after a stop
                // request, and on an exception from the lookup or from CopyFile.
                if (shouldStop != null)
                {
                    shouldStop.StoppableTaskTerminated(this);
                }
            }
        }

        public void HandleMetaPartArrived(FileProperties properties, bool isDir, MetaData metaData)
        {
            throw new NotSupportedException();
        }

        public void HandleDataPartArrivedAndSkip(FileProperties properties, int ioErrorCode)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Returns null because metadata is never needed here, so no metadata is held back while
        /// waiting for data.
        /// </summary>
        public MetaData MarkMetaPartArrivedBeforeDataSet(FileProperties properties)
        {
            return null;
        }

        /// <summary>
        /// This is the only place that adds entries to fileStates. The lock covers both the lookup
        /// and the insert, so concurrent calls for one path share a single FileState.
        /// </summary>
        public void MarkDataPartValidated(FileProperties properties)
        {
            lock (fileStates)
            {
                FilePartsTracer.FileState fileState;
                this.GetOrCreateFileState(properties.path, out fileState);
                fileState.MarkDataValidated();
            }
        }

        public void MarkMetaPartValidated(FileProperties properties)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Returns false for any path that has not yet been passed to MarkDataPartValidated.
        /// </summary>
        public bool IsDataValidated(FileProperties properties)
        {
            lock (fileStates)
            {
                FilePartsTracer.FileState fileState;
                if (!this.GetFileState(properties.path, out fileState))
                {
                    return false;
                }
                return fileState.IsDataValidated;
            }
        }

        public bool IsMetaValidated(FileProperties properties)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// A path never passed to MarkDataPartValidated gives false here even after
        /// HandleDataPartArrived, because that method does not touch fileStates.
        /// </summary>
        public bool HasArrived(FileProperties properties)
        {
            lock (fileStates)
            {
                FilePartsTracer.FileState fileState;
                if (!this.GetFileState(properties.path, out fileState))
                {
                    return false;
                }
                return fileState.HaveData;
            }
        }

        /// <summary>
        /// Reports success for any status. Nothing is cancelled here, and an in-progress duplicate
        /// loop is stopped only through shouldStop.
        /// </summary>
        public bool Stop(ServerError status)
        {
            return true;
        }

        /// <summary>
        /// Disposes a resource if it's completed and no remaining parts are needed for it.
        /// </summary>
        /// <returns>Whether the resource was disposed or not.</returns>
        public bool DisposeResourceIfUnnecessary(string path)
        {
            // Always returns false, so callers treat every resource as still in use.
            return false;
        }

        #endregion

        #region IResumingFileConstructor Interface

        /// <summary>
        /// Pops the files that where skipped.
        /// </summary>
        /// <returns>The files that where skipped.</returns>
        /// <param name="sourceSignature"></param>
        public IList<string> PopDuplicationList(Signature sourceSignature, SignatureMismatchType signatureMismatchType)
        {
            // Callers receive null rather than an empty list.
            return null;
        }

        /// <summary>
        /// Pops the skipped list.
        /// </summary>
        /// <returns>The skipped list.</returns>
        public Dictionary<string, UploadPartiallySucceededInfo> PopSkippedList()
        {
            // As with PopDuplicationList, this returns null rather than an empty dictionary.
            return null;
        }
        #endregion

        /// <summary>
        /// A new SignatureCalc is created for each call and disposed by the using block.
        /// OnDemandPruner uses the same method, so its path keys match the keys in fileStates.
        /// </summary>
        public static Signature PathToSignature(string path)
        {
            using (SignatureCalc signatureCalc = new SignatureCalc())
            {
                return signatureCalc.CalculateSignatureFromPath(path);
            }
        }

        /// <summary>
        /// The caller must hold the lock on fileStates.
        /// </summary>
        bool GetFileState(string path, out FilePartsTracer.FileState state)
        {
            Signature signature = PathToSignature(path);
            if (!fileStates.TryGetValue(signature, out state))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// The caller must hold the lock on fileStates, since the dictionary may be changed here.
        /// </summary>
        void GetOrCreateFileState(string path, out FilePartsTracer.FileState state)
        {
            Signature signature = PathToSignature(path);
            if (!fileStates.TryGetValue(signature, out state))
            {
                state = new FilePartsTracer.FileState();
                fileStates.Add(signature, state);
            }
        }
    }
}
