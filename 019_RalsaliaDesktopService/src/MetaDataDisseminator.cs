/*
 * Applies a directory's metadata, namely its security descriptor and an optional reparse buffer,
 * to the copy of that path in each prefetch image's area and, when a streaming manifest exists, in
 * the streaming area, and then optionally to the in-place path. Three parallel lists of file
 * openers, path translators and file system ids share one index per target; they are built lazily
 * on first use and emptied by Reset. After a successful security write the metadata signature is
 * stored in the agent's signature cache, and NeedsDirMetadata compares current signatures with a
 * given one to decide whether a directory must be redone. A static lock serializes dissemination,
 * single-file writes and Reset across every instance.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using System.Security.Principal;
using Ralsalia.Common.Signatures;
using Marshal = System.Runtime.InteropServices.Marshal;
using IntPtr = System.IntPtr;
using Ralsalia.Desktop.Common;


namespace Ralsalia.Desktop.Service
{
    public class MetaDataDisseminator : IMetaDataDisseminator
    {
        private static ILogger logger = LogFactory.GetLogger(typeof(MetaDataDisseminator));
        /// <summary>
        /// Static, so all instances share one lock.
        /// </summary>
        private static object setMetadataLock = new object();
        /// <summary>
        /// Obtained once in the constructor and passed to every CreateDirectory call.
        /// </summary>
        private IntPtr leastSecurityAttributes;
        private readonly IEventLogger eventLogger = T.Self.GetEventLogger();
        private IWin32FileSystem win32FileSystem = T.Self.GetWin32FileSystem();
        private IWin32Security win32Security = T.Self.GetWin32Security();
        /// <summary>
        /// fileOpeners, pathTranslators and fileSystems are indexed together: entry i of each
        /// refers to the same target area.
        /// </summary>
        private List<IFileOpener> fileOpeners;
        private List<IPathTranslator> pathTranslators;
        private List<FileSystemId> fileSystems;
        /// <summary>
        /// Set after the lists are built and cleared by Reset, so the lists are rebuilt at most
        /// once between resets.
        /// </summary>
        private bool createdOpenersAndTranslators;

        public MetaDataDisseminator()
        {
            leastSecurityAttributes = win32Security.GetLeastSecurityAttributes();
            fileOpeners = new List<IFileOpener>();
            pathTranslators = new List<IPathTranslator>();
            fileSystems = new List<FileSystemId>();
        }

        private void LazyCreateFileOpenersAndTranslators()
        {
            if (createdOpenersAndTranslators)
            {
                return;
            }
            // The out parameters replace all three lists with freshly built ones.
            T.Self.CreateFileOpenersAndTranslators(out fileOpeners, out pathTranslators, out fileSystems);
            createdOpenersAndTranslators = true;
        }

        /// <summary>
        /// Clears the lists held at that moment and the flag, so the next dissemination or check
        /// rebuilds them from the current manifest catalog.
        /// </summary>
        public void Reset()
        {
            using (new Synchronizer(setMetadataLock))
            {
                createdOpenersAndTranslators = false;
                fileOpeners.Clear();
                fileSystems.Clear();
                pathTranslators.Clear();
            }
        }

        /// <summary>
        /// Adds one entry per prefetch image, then one streaming-area entry at the end if a
        /// streaming manifest exists; e.g. two prefetch images plus streaming give three entries,
        /// with index 2 the streaming area.
        /// </summary>
        public static void CreateFileOpenersAndTranslators(out List<IFileOpener> fileOpeners, out List<IPathTranslator> pathTranslators, out List<FileSystemId> fileSystems)
        {
            fileOpeners = new List<IFileOpener>();
            pathTranslators = new List<IPathTranslator>();
            fileSystems = new List<FileSystemId>();


            foreach (var imageInfo in T.Self.GetManifestCatalog().PrefetchImages)
            {
                fileOpeners.Add(T.Self.CreateSkeletonFileOpener(imageInfo));
                pathTranslators.Add(T.Self.CreateSkeletonPathTranslator(imageInfo));
                fileSystems.Add(new FileSystemId(imageInfo));
            }

            if (T.Self.GetManifestCatalog().StreamingManifest != null) {
                logger.Trace("Streaming manifest is not null, should disseminate to the streaming area as well.");
                var streamingPathTraslator = T.Self.CreateSkeletonPathTranslator("StreamingArea\\");
                fileOpeners.Add(T.Self.CreateSkeletonFileOpener(Constants.StreamingAreaFileSystemId, streamingPathTraslator));
                pathTranslators.Add(streamingPathTraslator);
                fileSystems.Add(Constants.StreamingAreaFileSystemId);
            }
        }

        /// <summary>
        /// Returns true at the first target whose copy is missing or differs in signature; returns
        /// false when all match, and also when there are no targets at all.
        /// </summary>
        public bool NeedsDirMetadata(string path, Signature metaSignature)
        {
            LazyCreateFileOpenersAndTranslators();
            for (int i = 0; i < fileOpeners.Count; ++i)
            {
                if (NeedsDirMetadata(path, metaSignature, i))
                {
                    return true;
                }
            }
            return false;
        }

        private bool NeedsDirMetadata(string path, Signature metaSignature, int i)
        {
            var translatedPath = pathTranslators[i].TranslatePath(path);
            // A missing translated directory counts as needing metadata without computing any
            // signature.
            if (!win32FileSystem.DirectoryExists(translatedPath))
            {
                logger.TraceFormat("NeedsDirMetadata path:{0} translated:{1} sig:{2} returns true as directory does not exist",
                    path, translatedPath, metaSignature);
                return true;
            }

            // The signature is computed through the i-th file opener from the untranslated path.
            var curSig = T.Self.CalculateMetaSignature(fileOpeners[i], path);
            bool answer = !(curSig == metaSignature);
            logger.TraceFormat("NeedsDirMetadata path:{0} translated:{1} sig:{2} curSig:{3} returns {4}",
                path, translatedPath, metaSignature, curSig, answer);
            return answer;
        }

        /// <summary>
        /// Builds the lists if needed, then runs the whole dissemination, every target and the
        /// in-place step, under the shared lock.
        /// </summary>
        public void DisseminateMetadata(string path, MetaData metaData, InPlaceMetaDataPredicate predicate, SecurityIdentifier machineSid)
        {

            // The lists are built inside the lock, so two callers racing on the first call
            // build them only once.
            using (new Synchronizer(setMetadataLock))
            {
                LazyCreateFileOpenersAndTranslators();
                UnlockedDisseminateMetadata(path, metaData, predicate, machineSid);
            }
        }

        /// <summary>
        /// Targets only the one file system and translator passed in, independent of the lazily
        /// built lists; it creates no directory and has no in-place step.
        /// </summary>
        public void SetFileMetadata(string path, MetaData metaData, FileSystemId id, IPathTranslator pathTranslator, SecurityIdentifier machineSid)
        {
            using (new Synchronizer(setMetadataLock))
            {
                UnlockedSetFileMetadata(path, metaData, id, pathTranslator, machineSid);
            }
        }

        private void UnlockedSetFileMetadata(string path,
            MetaData metaData,
            FileSystemId id,
            IPathTranslator pathTranslator,
            SecurityIdentifier machineSid)
        {
            // The cached signature is cleared before writing, so if setting security fails the
            // cache holds no entry rather than a stale one.
            GetFileInfoCache().ClearMetaEntry(id, path);
            var translatedPath = pathTranslator.TranslatePath(path);
            logger.TraceFormat("UnlockedSetMetadata: setting metadata on {0}", translatedPath);
            bool setMetadataSuccess = SafeSetFileSecurity(translatedPath, metaData, machineSid);
            // The reparse buffer is applied whether or not setting security succeeded.
            SetReparseBufferIfNeeded(translatedPath, metaData);

            if (setMetadataSuccess)
            {
                SetCacheMetaSignature(id, path, metaData);
            }
            logger.TraceFormat("UnlockedSetMetadata: Finished setting metadata on {0}", translatedPath);
        }

        private void SetCacheMetaSignature(FileSystemId id, string path, MetaData metaData)
        {
            GetFileInfoCache().SetMetaSignature(id, path, T.Self.CalculateSignature(metaData));
        }

        /// <summary>
        /// Catches any exception from setting security, logs a warning and an event log entry, and
        /// returns false instead of propagating it.
        /// </summary>
        public bool SafeSetFileSecurity(string translatedPath, MetaData metaData, SecurityIdentifier machineSid)
        {
            try
            {
                win32Security.SpecializeAndSetFileSecurity(translatedPath, metaData.SecurityBuffer, machineSid);
                return true;
            }
            catch (Exception e)
            {
                logger.WarnFormat("UnlockedSetMetadata: Failed to SetFileSecurity {0} , error: {1}",
                    translatedPath, e);
                unchecked
                {
                    eventLogger.Log(System.Diagnostics.EventLogEntryType.Warning, (EventCodes.MajorCode)12, (EventCodes.MinorCode)999,
                        "Path: " + translatedPath + "\n" + e);
                }
                return false;
            }
        }

        /// <summary>
        /// Caller must hold setMetadataLock and have built the lists. For each target the directory
        /// is created before its security is set, and the signature is cached only when that
        /// succeeded; the in-place step runs once after all targets.
        /// </summary>
        private void UnlockedDisseminateMetadata(string path,
            MetaData metaData,
            InPlaceMetaDataPredicate predicate,
            SecurityIdentifier machineSid)
        {

            for (int i = 0; i < pathTranslators.Count; i++)
            {
                GetFileInfoCache().ClearMetaEntry(fileSystems[i], path);
                var translatedPath = pathTranslators[i].TranslatePath(path);
                logger.VerboseFormat("UnlockedDisseminateMetadata: setting metadata on {0}", translatedPath);
                win32FileSystem.CreateDirectory(translatedPath, leastSecurityAttributes);
                bool setMetadataSuccess = SafeSetFileSecurity(translatedPath, metaData, machineSid);
                SetReparseBufferIfNeeded(translatedPath, metaData);

                if (setMetadataSuccess)
                {
                    SetCacheMetaSignature(fileSystems[i], path, metaData);
                }
                logger.VerboseFormat("UnlockedDisseminateMetadata: Finished setting metadata on {0}", translatedPath);
            }
            SetMetadataInPlace(path, metaData, predicate, machineSid);
        }

        /// <summary>
        /// A null reparse buffer means nothing to set.
        /// </summary>
        private void SetReparseBufferIfNeeded(string path, MetaData metaData)
        {
            if (metaData.ReparseBuffer == null)
            {
                return;
            }
            logger.TraceFormat("Setting reparse buffer on {0}", path);
            win32FileSystem.SetReparseBuffer(path, metaData.ReparseBuffer);
        }

        /// <summary>
        /// Works on the untranslated path; a volume path gets a trailing backslash, e.g. "X:"
        /// becomes "X:\". Failures here are only logged, and no signature is cached.
        /// </summary>
        private void SetMetadataInPlace(string path, MetaData metaData, InPlaceMetaDataPredicate predicate,
            SecurityIdentifier machineSid)
        {
            if (!NeedInPlace(path, metaData, predicate))
            {
                return;
            }
            var inPlacePath = path;
            if (metaData.IsVolume)
            {
                inPlacePath += @"\";
            }
            logger.TraceFormat("SetMetadataInPlace: setting metadata on {0}", inPlacePath);
            QuietSafeSetFileSecurity(inPlacePath, metaData, machineSid);
        }


        /// <summary>
        /// Reads the generalized security of the staging copy and sets it, specialized with the
        /// machine SID, on the in-place path; returns quietly when no staging copy exists. This
        /// does not take setMetadataLock.
        /// </summary>
        public void CopySecurityFromStagingToInPlace(string path, IPathTranslator pathTranslator, SecurityIdentifier machineSid)
        {
            var stagingAreaPath = pathTranslator.TranslatePath(path);
            if (!win32FileSystem.Exists(stagingAreaPath))
            {
                return;
            }
            SafeCopySecurityFromStagingToInPlace(stagingAreaPath, path, machineSid);
        }

        private void SafeCopySecurityFromStagingToInPlace(string src, string dst, SecurityIdentifier machineSid)
        {
            try
            {
                logger.DebugFormat("SafeCopySecurityFromStagingToInPlace: {0} -> {1}", src, dst);
                byte[] securityBuffer = win32Security.GetGeneralizedFileSecurity(src);
                win32Security.SpecializeAndSetFileSecurity(dst, securityBuffer, machineSid);
            }
            catch (Exception e)
            {
                logger.WarnFormat("SafeCopySecurityFromStagingToInPlace({0},{1}): failed with error {2}", src, dst, e.Message);
            }
        }

        /// <summary>
        /// The predicate decides first; a volume then always qualifies, while any other path
        /// qualifies only if the in-place directory already exists, since it is never created here.
        /// </summary>
        private bool NeedInPlace(string path, MetaData metaData, InPlaceMetaDataPredicate predicate)
        {
            if (!predicate(path))
            {
                return false;
            }

            if (metaData.IsVolume)
            {
                return true;
            }
            return win32FileSystem.DirectoryExists(path);
        }

        private void QuietSafeSetFileSecurity(string path,
            MetaData metaData,
            SecurityIdentifier machineSid)
        {
            try
            {
                win32Security.SpecializeAndSetFileSecurity(path, metaData.SecurityBuffer, machineSid);
            }
            catch (Exception e)
            {
                logger.WarnFormat("SafeSetFileSecurity: Failed to set file security for {0}, error: {1}", path, e);
            }
        }

        /// <summary>
        /// Fetched from the agent on each call rather than held in a field.
        /// </summary>
        private IFileInfoCache GetFileInfoCache()
        {
            return T.Self.GetAgent().GetSignatureCache();
        }
    }
}
