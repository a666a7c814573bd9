/*
 * Keeps a per-file cache of chunk lists and content signatures on a file system, with writes
 * staged and then published. Store writes an entry under the temp folder, and Delete only queues
 * paths. Live entries change only when Commit runs the queued deletes and then moves each valid
 * temp entry into place. GetPrevious reads a live entry through PartialDiffCacheReader, and Reset
 * wipes the whole cache. Entries are named after the signature of the source path, so each source
 * file has one live slot and one temp slot.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Ralsalia.Common.ChunkStore;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Net.Signatures
{
    /// <summary>
    /// Implementation of IPartialDiffCache.
    /// </summary>
    public class PartialDiffCache : IPartialDiffCache
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(PartialDiffCache));
        private const String TempFolder = "temp";
        private readonly IFileSystem fileSystem;
        /// <summary>
        /// Holds the cache paths queued by Delete until Commit applies them. Because it is a set,
        /// repeated deletes of the same file queue each path only once.
        /// </summary>
        private readonly ICollection<String> deleteList;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="fileSystem">File system where the cache is maintained into</param>
        public PartialDiffCache(IFileSystem fileSystem)
        {
            this.fileSystem = fileSystem;
            this.deleteList = new HashSet<String>();
        }

        /// <inheritdoc />
        public PartialDiffSource GetPrevious(String path)
        {

            try
            {
                // The reader constructor throws CacheFileNotFound when the entry can't be opened
                // and CacheFileInvalid when its first byte is not the valid flag. Reaching the
                // body therefore means the entry's header was completed by an encoder.
                using (IPartialDiffCacheReader cacheReader = new PartialDiffCacheReader(this.fileSystem, GetPath(path)))
                {

                    logger.TraceFormat("Cache entry found for file {0}", path);
                    // EnumerateFromCache returns a list that is already filled, so the chunks stay
                    // usable after the using block disposes the reader.
                    return new PartialDiffSource(cacheReader.ReadSignature(), cacheReader.EnumerateFromCache());
                }
            }
            catch (CacheFileInvalid)
            {
                logger.VerboseFormat("File {0} have invalid partial differences cache entry", path);
                return null;
            }
            catch (CacheFileNotFound)
            {
                logger.TraceFormat("File {0} have no partial differences cache entry", path);
                return null;
            }
        }

        /// <inheritdoc />
        public void Commit()
        {
            // Deletes must run before temp entries are published. Delete also queues a file's temp
            // path, so a file deleted after Store loses its staged entry here instead of having it
            // moved into place.
            this.ProcessDeleteList();
            this.ProcessCommitList();
            logger.DebugFormat("Partial diff cache updated after successful upload");
        }


        /// <inheritdoc />
        public void Reset()
        {
            logger.Trace("Partial diff cache cleared");
            // An empty path targets the cache root. An IOException is logged and swallowed, and
            // the delete list is cleared in either case.
            SafeDeleteDir("");
            deleteList.Clear();
        }

        /// <inheritdoc />
        public void Store(string path, Signature signature, IEnumerable<ChunkInfo> chunks)
        {
            // The entry goes to the temp path, so an unfinished write never replaces the live
            // entry. Close writes the valid flag; leaving the block without reaching Close keeps
            // the file flagged invalid.
            using (IPartialDiffCacheWriter cacheWriter = new PartialDiffCacheWriter(fileSystem, GetTempPath(path), signature))
            {
                // write the file into cahe
                foreach (ChunkInfo chunk in chunks)
                {
                    cacheWriter.SupplyNextBlock(chunk);
                }
                cacheWriter.Close();
            }
            logger.TraceFormat("Storing temporary cache entry for file: {0}", path);
        }

        /// <inheritdoc />
        public void Delete(string path)
        {
            // when we delete a file it had no chance to be uploaded in the first place so
            // we should remove all temporary data as well
            deleteList.Add(GetPath(path));
            deleteList.Add(GetTempPath(path));
        }

        /// <inheritdoc />
        public void DeleteBadEntry(String path)
        {
            String cachePath = GetPath(path);

            // Unlike Delete, this removes the live entry at once rather than at Commit, and it
            // leaves any temp entry alone.
            fileSystem.DeleteFile(new FileProperties()
            {
                path = cachePath,
                type = FileType.DiskOnlyData
            });
        }

        private void ProcessDeleteList()
        {
            foreach (String delPath in deleteList)
            {
                this.fileSystem.DeleteFile(new FileProperties()
                    {
                        path = delPath,
                        type = FileType.DiskOnlyData
                    });
            }
            deleteList.Clear();
        }

        private void ProcessCommitList()
        {
            // Each listed name is relative to the temp folder and also serves as the entry's live
            // path, because GetTempPath only prefixes the temp folder to GetPath.
            foreach (String folderPath in fileSystem.ListFiles(TempFolder))
            {
                // Opening a reader is the validity check. An entry that still carries the invalid
                // flag throws CacheFileInvalid and is not moved out of the temp folder.
                try
                {
                    // check if file in temp folder is valid
                    using (IPartialDiffCacheReader cacheReader = new PartialDiffCacheReader(this.fileSystem, TempFolder + "\\" + folderPath))
                    {

                    }
                    // move temp entry to storage place
                    FileProperties path = new FileProperties()
                    {
                        path = folderPath,
                        type = FileType.DiskOnlyData
                    };
                    // An existing live entry is removed first so that the staged entry takes its
                    // place.
                    if (fileSystem.Exists(path))
                    {
                        logger.VerboseFormat("Previous version cache entry found for file: {0} and will be deleted", folderPath);
                        fileSystem.DeleteFile(path);
                    }
                    logger.TraceFormat("Saving cache entry for file: {0}", folderPath);
                    fileSystem.MoveFile(new FileProperties()
                        {
                            path = TempFolder + "\\" + folderPath,
                            type = FileType.DiskOnlyData
                        }, folderPath);
                }
                catch (CacheFileInvalid)
                {
                    // do not save it
                    logger.VerboseFormat("Temporary cache entry is not valid for file: {0} and will not be saved.", folderPath);
                }

            }
        }

        private void SafeDeleteDir(string dir)
        {
            try
            {
                this.fileSystem.DeleteDir(new FileProperties()
                    {
                        path = dir,
                        type = FileType.DiskOnlyData
                    }, true);
            }
            catch (IOException ioex)
            {
                logger.DebugFormat("Failed deleting dir {0} ({1}), retrying...", dir, ioex.Message);
            }
        }

        /// <summary>
        /// Concatenates the generated file storage part for sourceFileName (the file's name) with the temporary
        /// storage part.
        /// </summary>
        private static String GetTempPath(String sourceFileName)
        {
            // Example: a source path whose signature text is S maps to temp\S.
            return TempFolder + "\\" + GetPath(sourceFileName);
        }

        /// <summary>
        /// Generates the file storage part for sourceFileName (the file's name).
        /// </summary>
        /// <param name="sourceFileName">File's name which is to be cached.</param>
        private static String GetPath(String sourceFileName)
        {
            using (var signCalc = new SignatureCalc())
            {
                // The result depends only on the source path, so Store, Delete, GetPrevious and
                // DeleteBadEntry all reach the same entry for the same file.
                return signCalc.CalculateSignatureFromPath(sourceFileName).ToString();
            }
        }
    }
}
