/*
 * Wraps another skeleton file creator so that paths listed with PST part information are written
 * through a multiplexing stream instead of directly. The constructor builds the inner creator from
 * the same arguments, then groups the part list by path and opens the real file for each distinct
 * ".pst" path at once; those streams stay open until Dispose closes them. Paths with no part
 * entries pass straight through to the inner creator. Copy, metadata-copy and reopen calls that
 * touch a listed path throw NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Principal;

using Ralsalia.Common.FileSystem;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Desktop.Service
{
    public class SkeletonFileCreatorWithPstSupport : ISkeletonFileCreator
    {
        /// <summary>
        /// Receives every call this class does not intercept, and creates both the real PST files
        /// and the files behind each multiplexer.
        /// </summary>
        ISkeletonFileCreator innerCreator;
        /// <summary>
        /// Keyed by path, ignoring case; being a key here is what marks a path as PST-related in
        /// every other method.
        /// </summary>
        Dictionary<string, List<PstPartInfo>> pathToPstPartInfo;
        /// <summary>
        /// Real streams for ".pst" paths, created in the constructor and read again only by
        /// Dispose; CreateFile returns a multiplexer for these paths, not these streams.
        /// </summary>
        Dictionary<string, IFileStream> pathToRealPstStream;

        public SkeletonFileCreatorWithPstSupport(IPathTranslator stagingPathTranslator, ThrottlingOptions throttling,
            FileSystemId id, bool setMetaInPlace, bool shouldDisseminate, Ralsalia.Common.Manifest.IManifest prefetchManifest, 
            SecurityIdentifier machineSid, List<PathAndPstPartInfo> pstPartList)
        {
            innerCreator = T.Self.CreateSkeletonFileCreator(stagingPathTranslator, throttling, id, setMetaInPlace,
                shouldDisseminate, prefetchManifest, machineSid);
            // Must run after innerCreator is assigned, since creating the real PST files goes
            // through it.
            CreatePathToPstPartInfoMap(pstPartList);
        }

        /// <summary>
        /// Groups the part list by path, ignoring case, so several entries for the same path end up
        /// in one list. Each path ending in ".pst" gets its real file created up front, once per
        /// distinct path.
        /// </summary>
        void CreatePathToPstPartInfoMap(List<PathAndPstPartInfo> pstPartList)
        {
            pathToRealPstStream = new Dictionary<string, IFileStream>(StringComparer.OrdinalIgnoreCase);
            pathToPstPartInfo = new Dictionary<string, List<PstPartInfo>>(StringComparer.OrdinalIgnoreCase);
            foreach (var pathAndPstPartInfo in pstPartList)
            {
                if (!pathToPstPartInfo.ContainsKey(pathAndPstPartInfo.Path))
                {
                    pathToPstPartInfo[pathAndPstPartInfo.Path] = new List<PstPartInfo>(); 
                }
                pathToPstPartInfo[pathAndPstPartInfo.Path].Add(pathAndPstPartInfo.PstPartInfo);
                // Example: entries for "a.pst", "A.PST" and "a.pst.part" produce two keys, because
                // case is ignored, and only the first "a.pst" entry opens a real file;
                // "a.pst.part" gets no file because it does not end in ".pst".
                if (IsMainPstPath(pathAndPstPartInfo.Path) && !pathToRealPstStream.ContainsKey(pathAndPstPartInfo.Path))
                {
                    CreatePstFile(pathAndPstPartInfo.Path);
                }
            }
        }

        void CreatePstFile(string path)
        {
            // Only the path is set on the new properties; the returned stream is kept in the map
            // rather than returned to any caller.
            pathToRealPstStream[path] = innerCreator.CreateFile(new FileProperties{path = path});
        }

        public FileSystemId Id
        {
            get { return innerCreator.Id; }
        }

        public IFileStream CreateFile(FileProperties properties)
        {
            string path = properties.path;
            // Any path with part entries, a main ".pst" path included, gets a new multiplexer
            // built from its part list and the inner creator on every call; all other paths go to
            // the inner creator unchanged.
            if (!pathToPstPartInfo.ContainsKey(path))
            {
                return innerCreator.CreateFile(properties);
            }
            return new FileStreamPstAttachmentWriteMultiplexer(pathToPstPartInfo[path], innerCreator, path);
        }

        bool IsMainPstPath(string path)
        {
            return path.EndsWith(".pst", StringComparison.OrdinalIgnoreCase);
        }

        public IFileStream CreateFile(FileProperties properties, FileStreamFlags flags)
        {
            // The flags are dropped, so this overload behaves exactly like the one-argument
            // CreateFile.
            return CreateFile(properties);
        }

        public void CreateDirectory(FileProperties properties)
        {
            innerCreator.CreateDirectory(properties);
        }

        public void CopyFile(FileProperties srcProperties, string dstPath)
        {
            // A listed path at either end rejects the copy; only copies between two unlisted paths
            // reach the inner creator.
            if (pathToPstPartInfo.ContainsKey(srcProperties.path) || pathToPstPartInfo.ContainsKey(dstPath))
            {
                throw new NotSupportedException("Not supporting PST attachment de-dup with other files yet"); 
            }
            innerCreator.CopyFile(srcProperties, dstPath);
        }

        public void CopyMetaData(FileProperties srcProperties, string dstPath)
        {
            if (pathToPstPartInfo.ContainsKey(srcProperties.path) || pathToPstPartInfo.ContainsKey(dstPath))
            {
                throw new NotSupportedException("Not supporting PST attachment de-dup with other files yet");
            }
            innerCreator.CopyMetaData(srcProperties, dstPath);
        }

        public void SetMetadata(FileProperties properties, MetaData metaData)
        {
            string path = properties.path;
            // Example: metadata for a listed "x.pst.part" is silently dropped, while metadata for
            // "x.pst" or for any unlisted path is forwarded to the inner creator.
            if (!IsMainPstPath(path) && pathToPstPartInfo.ContainsKey(path))
            {
                return;
            }
            innerCreator.SetMetadata(properties, metaData);
        }

        public IFileStream OpenExistingFile(FileProperties properties, FileAccess access)
        {
            // A listed path cannot be reopened, so a PST write that was interrupted cannot be
            // continued through this class.
            if (pathToPstPartInfo.ContainsKey(properties.path))
            {
                throw new NotSupportedException("Not supporting resume yet");
            }
            return innerCreator.OpenExistingFile(properties, access);
        }

        public string TranslatePath(string path)
        {
            return innerCreator.TranslatePath(path);
        }

        public string ReverseTranslatePath(string translatedPath)
        {
            return innerCreator.ReverseTranslatePath(translatedPath);
        }

        public void Dispose()
        {
            // Closes only the real PST streams opened in the constructor; the inner creator is not
            // disposed here.
            foreach (var fileStream in pathToRealPstStream.Values)
            {
                fileStream.Close();
            }
        }
    }
}
