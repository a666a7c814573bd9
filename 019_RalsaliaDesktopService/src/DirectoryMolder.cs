/*
 * Builds a manifest of a directory tree by walking it depth-first with an explicit stack. Entries
 * are read through the VSS snapshot path, and a sieve decides which files and directories are
 * recorded. Directories the sieve excludes are still walked with a null container. Their manifest
 * nodes, and any missing parent volume or directories, are created only when a file below them is
 * added. Progress counts the bytes of every file seen, whether recorded or not, and Win32 errors
 * abandon one directory or one entry while the walk carries on.
 */
using System;
using Ralsalia.Common;
using Ralsalia.Common.DesktopUtils;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Manifest;
using Ralsalia.Agent;
using Ralsalia.Desktop.Common;
using System.ComponentModel;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using FileSystemEntryInfo = Ralsalia.Desktop.Common.Win32Defs.FileSystemEntryInfo;

namespace Ralsalia.Desktop.Service
{
    public class DirectoryMolder
    {
        /// <summary>
        /// Entry is null for a directory that has no manifest node yet; CurrentDirectoryEntry fills
        /// it on demand.
        /// </summary>
        private struct TraversalEntry
        {
            public String Path;
            public EntryContainer Entry;
            public TraversalEntry(String path, EntryContainer entry)
            {
                Path = path;
                Entry = entry;
            }
        }

        private readonly ILogger logger = LogFactory.GetLogger(typeof(DirectoryMolder));

        private IVssSnapshot vssSnapshot = T.Self.GetVssSnapshot();
        /// <summary>
        /// Shared across calls and cleared at the start of each traversal, so an instance runs one
        /// traversal at a time.
        /// </summary>
        private Stack<TraversalEntry> stack = new Stack<TraversalEntry>();
        private IWin32FileSystem win32FileSystem = T.Self.GetWin32FileSystem();
        private IThrottler throttler = T.Self.GetThrottler();

        // transient state

        private ISieve sieve;
        private IManifest result;
        /// <summary>
        /// Holds the directory being processed; FullPath and CurrentDirectoryEntry both resolve
        /// relative to it.
        /// </summary>
        private TraversalEntry currentTraversalEntry;
        private IProgressToken manualProgress;
        private IFileAccessAuditor fileAccessAuditor;

        public DirectoryMolder(IProgressToken progress)
        {
            manualProgress = progress;
        }

        /// <summary>
        /// Sets the transient state used by all the helpers, then walks from path. The entry
        /// argument is the manifest container for path, or null to have it created on the first
        /// file. The given manifest is changed in place.
        /// </summary>
        public void MoldFrom(ISieve sieve, IManifest manifest, string path, IFileAccessAuditor fileAccessAuditor, EntryContainer entry)
        {
            this.sieve = sieve;
            this.fileAccessAuditor = fileAccessAuditor;
            this.result = manifest;
            TraverseStack(path, entry);
        }

        private void TraverseStack(string rootPath, EntryContainer rootContainer)
        {
            stack.Clear();
            // Popping the most recently pushed item makes the walk depth-first, so subdirectories
            // are visited in reverse of the order they were pushed.
            QueueTraverse(rootPath, rootContainer);

            while (stack.Count > 0)
            {
                currentTraversalEntry = stack.Pop();
                SafeTraverseDirectory();
            }
        }

        /// <summary>
        /// A Win32Exception abandons only the remaining entries of this directory. The snapshot is
        /// validated for the path and the error is recorded, then the loop moves on to the next
        /// stacked directory.
        /// </summary>
        private void SafeTraverseDirectory()
        {
            try
            {
                TraverseDirectory();
            }
            catch (Win32Exception e)
            {
                logger.WarnFormat("SafeTraverseDirectory: failed on {0}, error {1}", currentTraversalEntry.Path, e.Message);
                vssSnapshot.Validate(currentTraversalEntry.Path);
                LogDirectoryError(currentTraversalEntry.Path, e);
            }
        }

        private void LogDirectoryError(String path, Exception e)
        {
            logger.WarnFormat("Failed to process directory {0} Message: {1}", path, e.Message);
            T.Self.GetFoulSnitch().RememberFileFoul(path, e);
        }

        private void TraverseDirectory()
        {
            foreach (FileSystemEntryInfo fileSystemEntryInfo in EnumerateCurrentDirectory())
            {
                // Checked before each entry, so a quit request and I/O throttling take effect
                // between entries rather than once per directory.
                T.Self.GetQuitEvent().CheckQuitEvent();
                throttler.ThrottleIo();
                SafeProcessEntry(fileSystemEntryInfo);
            }
        }

        /// <summary>
        /// GetDirectoryMetadata throws DirectoryMolderException only after it has logged and
        /// recorded the error, so catching it here skips just this entry.
        /// </summary>
        private void SafeProcessEntry(FileSystemEntryInfo entryInfo)
        {
            try
            {
                ProcessEntry(entryInfo);
            }
            catch (DirectoryMolderException)
            {
                //already handled
            }
        }

        private void ProcessEntry(FileSystemEntryInfo entryInfo)
        {
            if (FileInformation.IsDirectory(entryInfo))
            {
                ProcessDirectory(entryInfo);
            }
            else
            {
                ProcessFile(entryInfo);
            }
        }

        private void ProcessDirectory(FileSystemEntryInfo entry)
        {
            bool isReparsePoint = FileInformation.IsReparsePoint(entry);

            // A false result from the sieve's not-in-sieve check sends the directory down the
            // ignored path. There it gets no manifest node but is still walked.
            if (!IsDirectoryNotInSieve(entry.cFileName))
            {
                HandleIgnoredDirectory(entry.cFileName, isReparsePoint);
                return;
            }

            HandleDirectory(entry, isReparsePoint);
        }

        private void ProcessFile(FileSystemEntryInfo entryInfo)
        {
            // Files the sieve rejects are not recorded, but their size still counts toward
            // progress.
            if (!IsFileNotInSieve(currentTraversalEntry.Path, entryInfo.cFileName))
            {
                UpdateProgressIfExists(entryInfo);
                return;
            }

            AddFile(entryInfo);
        }

        private void UpdateProgressIfExists(FileSystemEntryInfo entryInfo)
        {
            // Entries whose attributes have every bit set add nothing to progress.
            if (entryInfo.dwFileAttributes == uint.MaxValue)
                return;
            var size = GetSize(entryInfo);
            UpdateProgress(size);
        }

        static long GetSize(FileSystemEntryInfo info)
        {
            // Joins the two 32-bit halves: high 1 and low 5 give 4294967296 + 5 = 4294967301.
            return ((long)info.nFileSizeHigh << 32) | info.nFileSizeLow;
        }

        private void HandleIgnoredDirectory(string dirName,bool isReparsePoint)
        {
            // Reparse points are never descended, either here or in HandleDirectory.
            if (isReparsePoint)
                return;

            // A null container defers creating this directory's manifest node until a file inside
            // it is added.
            QueueTraverse(FullPath(dirName), null);
        }

        private void HandleDirectory(FileSystemEntryInfo entry, bool isReparsePoint)
        {
            String fullPath = FullPath(entry.cFileName);
            logger.VerboseFormat("DirectoryMolder adding dir: {0}", fullPath);
            // The node is created or reused, and its attributes copied, even for a reparse point,
            // which is recorded but not walked.
            DirectoryEntry directoryEntry = CreateDirectoryNode(entry);
            if (!isReparsePoint)
            {
                QueueTraverse(fullPath, directoryEntry);
            }
        }

        private DirectoryEntry CreateDirectoryNode(FileSystemEntryInfo entry)
        {
            DirectoryEntry directoryEntry = (DirectoryEntry) GetManifestNode(CurrentDirectoryEntry(), entry.cFileName, EntryType.Directory);
            FileInformation.CopyAttributes(entry, directoryEntry);
            return directoryEntry;
        }

        private void AddFile(FileSystemEntryInfo entry)
        {
            String fullPath = FullPath(entry.cFileName);
            logger.VerboseFormat("DirectoryMolder adding file: {0}", fullPath);
            // Auditing happens before the duplicate check, so a file already in the manifest is
            // still audited.
            AuditFile(fullPath, entry);

            // An existing entry of the same name is kept as it is, and no progress is added for
            // the repeat.
            if (CurrentDirectoryEntry().GetEntry(entry.cFileName) != null)
            {
                return;
            }

            AddFile(entry.cFileName, entry);
        }

        private void AuditFile(string fullPath, FileSystemEntryInfo entry)
        {
            if (fileAccessAuditor == null)
                return;

            fileAccessAuditor.Audit(fullPath, entry.ftLastAccessTime);
        }

        private void AddFile(string fileName, FileSystemEntryInfo entry)
        {
            // New file entries are marked Nop and take their size from the copied attributes; that
            // size then feeds progress.
            FileEntry fileEntry = CurrentDirectoryEntry().AddFileEntry(fileName);
            fileEntry.Operation = ManifestOperation.Nop;
            FileInformation.CopyAttributes(entry, fileEntry);
            UpdateProgress(fileEntry.Size);
        }

        private void UpdateProgress(long size)
        {
            if (manualProgress != null)
            {
                manualProgress.ByteCount += (ulong)size;
            }
        }

        private DirectoryEntry InsertDirectoryEntry(string path, ManifestOperation operation)
        {
            DirectoryEntry directoryEntry = (DirectoryEntry) InsertEntry(path, EntryType.Directory);
            directoryEntry.Operation = operation;
            return directoryEntry;
        }

        /// <summary>
        /// Splits on the volume, directory and alternate separators, dropping empty parts, then
        /// walks down from the volume. For example, "C:\a\b" gives ["C","a","b"]: volume "C" is
        /// fetched or added, directory "a" is fetched or materialized, and "b" is fetched or added
        /// with the requested type.
        /// </summary>
        private ManifestNode InsertEntry(String path, EntryType type) {
            var parts = path.Split(new char [] {System.IO.Path.VolumeSeparatorChar , System.IO.Path.DirectorySeparatorChar ,
				 System.IO.Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);

            var rootPath = parts[0];
            EntryContainer rootEntry = GetManifestVolume(rootPath);

            for(int i=1; i<parts.Length-1; i++) {
                rootEntry = GetManifestDirectory(rootEntry, parts[i]);
            }

            return GetManifestNode(rootEntry, parts[parts.Length-1], type);
        }

        private VolumeEntry GetManifestVolume(string path)
        {
            VolumeEntry volume = (VolumeEntry) result.GetNode(path);
            if (volume != null)
            {
                return volume;
            }
            return result.AddVolume(path);
        }

        private DirectoryEntry GetManifestDirectory(EntryContainer container, String path)
        {
            DirectoryEntry directory = (DirectoryEntry) container.GetEntry(path);
            if (directory != null)
            {
                return directory;
            }
            return MaterializeDirectory(container, path);
        }

        /// <summary>
        /// Returns an existing node whatever its type. A missing node is created only for Directory
        /// or File; any other type gives null.
        /// </summary>
        private ManifestNode GetManifestNode(EntryContainer container, String path, EntryType type)
        {
            ManifestNode node = container.GetEntry(path);
            if (node != null)
            {
                return node;
            }
            switch (type)
            {
                case EntryType.Directory:
                    return container.AddDirectoryEntry(path);
                case EntryType.File:
                    return container.AddFileEntry(path);
            }
            return null;
        }

        /// <summary>
        /// On the first call for a directory walked with a null container, inserts its node and any
        /// missing ancestors, then caches it on the current item.
        /// </summary>
        private EntryContainer CurrentDirectoryEntry()
        {
            if (currentTraversalEntry.Entry == null)
            {
                MaterializeCurrentDirectory();
            }

            return currentTraversalEntry.Entry;
        }

        private void MaterializeCurrentDirectory()
        {
            // Metadata is read before inserting. If that read throws DirectoryMolderException, no
            // node is added and Entry stays null, so the next file in the directory retries.
            FileSystemEntryInfo info = GetDirectoryMetadata(currentTraversalEntry.Path);
            DirectoryEntry directoryEntry = InsertDirectoryEntry(currentTraversalEntry.Path, ManifestOperation.Nop);
            FileInformation.CopyAttributes(info, directoryEntry);

            currentTraversalEntry.Entry = directoryEntry;
        }

        private DirectoryEntry MaterializeDirectory(EntryContainer container, string baseName)
        {
            // Intermediate directories also get their real attributes, read through the snapshot
            // at the container's path joined with the name.
            String path = PathUtils.FullPath(container.Path, baseName);
            FileSystemEntryInfo entryInfo = GetDirectoryMetadata(path);
            DirectoryEntry directoryEntry = container.AddDirectoryEntry(baseName);
            directoryEntry.Operation = ManifestOperation.Nop;
            FileInformation.CopyAttributes(entryInfo, directoryEntry);
            return directoryEntry;
        }

        private IEnumerable EnumerateCurrentDirectory()
        {
            // Enumeration uses the snapshot's mapping of the live path, while manifest paths stay
            // the live ones.
            String path = vssSnapshot.VssPath(currentTraversalEntry.Path);
            return T.Self.GetDirectoryEnumerable(path);
        }

        private FileSystemEntryInfo GetDirectoryMetadata(String path)
        {
            FileSystemEntryInfo result;
            try
            {
                String vssPath = vssSnapshot.VssPath(path);
                result = win32FileSystem.GetFileInfo(vssPath).Value;
            }
            catch (Win32Exception e)
            {
                logger.WarnFormat("GetDirectoryMetadata: failed on {0}, error {1}", path, e.Message);
                vssSnapshot.Validate(path);
                LogDirectoryError(path, e);
                throw new DirectoryMolderException();
            }

            return result;
        }

        private string FullPath(String fileName)
        {
            return PathUtils.FullPath(currentTraversalEntry.Path, fileName);
        }

        private bool IsFileNotInSieve(string path, string baseName)
        {
            return sieve.IsFileNotInSieve(path, baseName);
        }

        private bool IsDirectoryNotInSieve(String baseName)
        {
            return sieve.IsDirectoryNotInSieve(FullPath(baseName));
        }

        private void QueueTraverse(String path, EntryContainer container)
        {
            stack.Push(new TraversalEntry(path, container));
        }
    }

    public class DirectoryMolderException : System.Exception
    {
        public DirectoryMolderException() { }
    }
}
