/*
 * Turns one path hint into entries of a result manifest. It compares the path's current state in
 * the VSS snapshot with the last manifest. A path found only now becomes Add, unless the sieve
 * excludes it. A path found only before becomes Delete, and one found in both becomes Update.
 * Before an entry is inserted, its parent chain is built in the result manifest. Parents known to
 * the last manifest get Nop, meta-only placeholders. Other parents are restored with attributes
 * read from the snapshot. Read failures are written to the event log and raised as
 * HintHandlerException, which MoldHint catches.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using Ralsalia.Agent;
using Ralsalia.Common;
using Ralsalia.Common.DesktopUtils;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.Signatures;
using Ralsalia.Desktop.Common;
using static Ralsalia.Desktop.Common.Win32Defs;


namespace Ralsalia.Desktop.Service
{
   public class HintHandler : IHintHandler
   {
      public HintHandler(ISieve sieve, IManifest lastManifest, IManifest result)
      {
         this.lastManifest = lastManifest;
         this.result = result;
         machineAreaSieve = sieve;
      }

      public void MoldHint(string hint)
      {
         logger.TraceFormat("Handling hint: {0}", hint);
         SafeHandleHint(hint);
      }

      private readonly ILogger logger = LogFactory.GetLogger(typeof (HintHandler));
      private readonly IEventLogger eventLogger = T.Self.GetEventLogger();
      private IVssSnapshot snapshot = T.Self.GetVssSnapshot();
      private readonly IWin32FileSystem win32FileSystem = T.Self.GetWin32FileSystem();

      private IManifest lastManifest;
      private IManifest result;
      private ISieve machineAreaSieve;

      #region Hint handlers

      /// <summary>
      /// Only HintHandlerException is caught here. A ChanglingException from the add or update
      /// path, or any other exception, reaches the caller.
      /// </summary>
      private void SafeHandleHint(string hint)
      {
         try
         {
            HandleHint(hint);
         }
         catch (HintHandlerException)
         {
            logger.WarnFormat("Caught HintHandlerException on hint {0}", hint);
         }
      }

      private void HandleHint(string hint)
      {
         var lastNode = lastManifest.GetNode(hint);
         // If the path cannot be read, this throws HintHandlerException before the manifest is
         // touched. A null result means the path does not exist in the snapshot now.
         var currentEntry = GatherFileInformation(hint);

         var hadLastNode = lastNode != null;
         var hasCurrentEntry = currentEntry != null;

         // The checks below cover the three remaining cases, and each is mutually exclusive: only
         // now (add), only before (delete), and both (update).
         if (!hadLastNode && !hasCurrentEntry)
            return;

         if (!hadLastNode)
            if (hasCurrentEntry)
               HandleAddHint(hint, (FileSystemEntryInfo) currentEntry);

         if (hadLastNode && !hasCurrentEntry)
            HandleDeleteHint(hint, lastNode);

         if (hadLastNode)
            if (hasCurrentEntry)
               HandleUpdateHint(hint, (FileSystemEntryInfo) currentEntry);
      }

      private void HandleAddHint(string path, FileSystemEntryInfo entry)
      {
         if (FileInformation.IsDirectory(entry))
            HandleAddDirectoryHint(path, entry);
         else
            HandleAddFileHint(path, entry);
      }

      private void HandleDeleteHint(string path, ManifestNode lastNode)
      {
         logger.TraceFormat("HandleDeleteHint for path {0}", path);
         try
         {
            UnsafeHandleDeleteHint(path, lastNode);
         }
         catch (ChanglingException e)
         {
            // The exception means a component on the way to this path is already a file entry in
            // the result. The delete is dropped rather than placed under a file.
            logger.TraceFormat("Skipping delete hint for son {0} of changling {1}", path, e.Message);
         }
      }

      private void UnsafeHandleDeleteHint(string path, ManifestNode lastNode)
      {
         if (lastNode.Type == EntryType.Directory)
            InsertDeleteDirectoryCopy(lastNode, path);
         else
            InsertFileEntry(path, ManifestOperation.Delete);
      }

      /// <summary>
      /// If an earlier hint already put an entry with this name in the container, nothing is added.
      /// Otherwise the whole old subtree is copied, marked Delete.
      /// </summary>
      private void InsertDeleteDirectoryCopy(ManifestNode lastNode, string path)
      {
         var container = BuildManifestParents(path);
         if (container.GetEntry(lastNode.Name) != null)
            return;
         logger.TraceFormat("InsertDeleteDirectoryCopy for path {0}", path);
         container.AddRecursiveCopy(lastNode, ManifestOperation.Delete);
      }

      private void HandleUpdateHint(string path, FileSystemEntryInfo entry)
      {
         if (FileInformation.IsDirectory(entry))
         {
            logger.TraceFormat("HandleUpdateHint for dir {0}", path);
            InsertDirectoryEntry(path, entry, ManifestOperation.Update);
         }
         else
         {
            logger.TraceFormat("HandleUpdateHint for file {0}", path);
            InsertFileEntry(path, entry, ManifestOperation.Update);
         }
      }

      /// <summary>
      /// IsDirectoryNotInSieve must return true for the entry to be added. A directory the sieve
      /// claims is skipped.
      /// </summary>
      private void HandleAddDirectoryHint(string path, FileSystemEntryInfo entry)
      {
         if (!machineAreaSieve.IsDirectoryNotInSieve(path))
         {
            logger.TraceFormat("Ignoring dir hint {0}", path);
            return;
         }

         logger.TraceFormat("HandleAddDirectoryHint for path {0}", path);
         InsertDirectoryEntry(path, entry, ManifestOperation.Add);
      }

      private void HandleAddFileHint(string path, FileSystemEntryInfo entry)
      {
         string dirname = PathUtils.DirName(path);
         string filename = PathUtils.FileName(path);

         if (!machineAreaSieve.IsFileNotInSieve(dirname, filename))
         {
            logger.TraceFormat("Ignoring file hint {0}", path);
            return;
         }

         logger.TraceFormat("HandleAddFileHint for file {0}", path);
         InsertFileEntry(path, entry, ManifestOperation.Add);
      }

      #endregion

      #region Insert Entries

      /// <summary>
      /// The last path component is replaced with the name the file system reports. For example,
      /// the hint c:\docs\readme.txt with cFileName ReadMe.txt becomes c:\docs\ReadMe.txt.
      /// </summary>
      private void InsertDirectoryEntry(string path, FileSystemEntryInfo entry, ManifestOperation operation)
      {
         string realPath = GetRealPath(path, entry.cFileName);
         var added = InsertDirectoryEntry(realPath, operation);
         FileInformation.CopyAttributes(entry, added);
      }

      private DirectoryEntry InsertDirectoryEntry(string path, ManifestOperation operation)
      {
         // If an entry with this name already exists, it is reused. Its operation and content are
         // overwritten here.
         var added = (DirectoryEntry) InsertEntry(path, EntryType.Directory);
         added.Operation = operation;
         added.Content = ManifestContent.None;
         return added;
      }

      private string GetRealPath(string path, string realName)
      {
         return PathUtils.FullPath(PathUtils.DirName(path), realName);
      }

      private void InsertFileEntry(string path, FileSystemEntryInfo entry, ManifestOperation operation)
      {
         string realPath = GetRealPath(path, entry.cFileName);
         var added = InsertFileEntry(realPath, operation);
         FileInformation.CopyAttributes(entry, added);
      }

      /// <summary>
      /// An existing file node is reused, for example one copied in by a directory delete, and only
      /// its operation is changed. A new node is created only when none exists.
      /// </summary>
      private FileEntry InsertFileEntry(string path, ManifestOperation operation)
      {
         var found = (FileEntry) result.GetNode(path);
         if (found == null)
            found = (FileEntry) InsertEntry(path, EntryType.File);
         found.Operation = operation;
         return found;
      }

      private ManifestNode InsertEntry(string path, EntryType type)
      {
         var parent = BuildManifestParents(path);
         return GetManifestNode(parent, PathUtils.FileName(path), type);
      }

      /// <summary>
      /// Example: c:\dir\sub\file.txt splits on colon and both slashes into c, dir, sub, file.txt.
      /// The volume c is resolved first, then dir and sub. The sub container is returned. The last
      /// part is skipped because it is the entry itself, which the caller adds.
      /// </summary>
      private EntryContainer BuildManifestParents(string path)
      {
         var parts = path.Split(
            new[]
            {
               Path.VolumeSeparatorChar,
               Path.DirectorySeparatorChar,
               Path.AltDirectorySeparatorChar
            }, StringSplitOptions.RemoveEmptyEntries);
         var drive = parts[0];
         EntryContainer container = GetManifestVolume(drive);

         for (int i = 1; i < parts.Length - 1; ++i)
            container = GetManifestDirectory(container, parts[i]);

         return container;
      }

      /// <summary>
      /// Lookup order: an existing result node first. Then a Nop, meta-only placeholder if the last
      /// manifest had this volume. Otherwise a restored volume with no content and an empty meta
      /// signature.
      /// </summary>
      private VolumeEntry GetManifestVolume(string path)
      {
         var found = (VolumeEntry) result.GetNode(path);
         if (found != null)
            return found;

         if (WasInLast(path))
            return NoneVolume(path);

         return RestoreMissingVolume(path);
      }

      private VolumeEntry RestoreMissingVolume(string path)
      {
         var added = result.AddVolume(path);
         added.Content = ManifestContent.None;
         added.MetaSignature = Signature.EmptySignature;
         return added;
      }

      private VolumeEntry NoneVolume(string path)
      {
         var added = result.AddVolume(path);
         added.Operation = ManifestOperation.Nop;
         added.Content = ManifestContent.Meta;
         return added;
      }

      /// <summary>
      /// This uses the same three-way choice as volumes. A file entry already under this name means
      /// the path changed from file to directory, and ChanglingException is thrown with the full
      /// path.
      /// </summary>
      private DirectoryEntry GetManifestDirectory(EntryContainer container, string path)
      {
         var found = container.GetEntry(path);
         if (found == null)
         {
            if (WasInLast(FullPath(container, path)))
               return NoneDirectory(container, path);
            return RestoreMissingDirectory(container, path);
         }

         if (found.Type == EntryType.File)
            throw new ChanglingException(PathUtils.FullPath(container.Path, path));

         return (DirectoryEntry) found;
      }

      private bool WasInLast(string fullPath)
      {
         return lastManifest.GetNode(fullPath) != null;
      }

      /// <summary>
      /// Attributes come from the snapshot. If the directory cannot be found there, the error is
      /// logged and the whole hint is aborted with HintHandlerException.
      /// </summary>
      private DirectoryEntry RestoreMissingDirectory(EntryContainer container, string path)
      {
         var fullPath = FullPath(container, path);
         var fileInfo = GatherFileInformation(fullPath);
         if (fileInfo == null)
         {
            LogHintError(fullPath);
            throw new HintHandlerException();
         }

         var added = container.AddDirectoryEntry(path);
         FileInformation.CopyAttributes((FileSystemEntryInfo) fileInfo, added);
         return added;
      }

      private DirectoryEntry NoneDirectory(EntryContainer container, string path)
      {
         var added = container.AddDirectoryEntry(path);
         added.Operation = ManifestOperation.Nop;
         added.Content = ManifestContent.Meta;
         return added;
      }

      /// <summary>
      /// The hint is mapped into the snapshot before reading. On a Win32 failure, the snapshot is
      /// validated for that path and the error goes to the event log. It is then raised as
      /// HintHandlerException.
      /// </summary>
      private FileSystemEntryInfo? GatherFileInformation(string hint)
      {
         try
         {
            var vssPath = snapshot.VssPath(hint);
            return win32FileSystem.GetFileInfo(vssPath);
         }
         catch (Win32Exception e)
         {
            logger.WarnFormat("GatherFileInformation: failed on {0}, error {1}", hint, e.Message);
            snapshot.Validate(hint);
            LogHintError(hint);
            throw new HintHandlerException();
         }
      }

      private string FullPath(EntryContainer container, string path)
      {
         return PathUtils.FullPath(container.Path, path);
      }

      /// <summary>
      /// An existing entry with this name is returned whatever its type. For types other than
      /// directory and file, nothing is created and null is returned.
      /// </summary>
      private ManifestNode GetManifestNode(EntryContainer container, string path, EntryType type)
      {
         var found = container.GetEntry(path);
         if (found != null)
            return found;

         switch (type)
         {
            case EntryType.Directory:
               return container.AddDirectoryEntry(path);
            case EntryType.File:
               return container.AddFileEntry(path);
               default:
               return null;
         }
      }

      /// <summary>
      /// Hint failures are recorded at Information level, with the path in the message text.
      /// </summary>
      private void LogHintError(string path)
      {
         eventLogger.Log(EventLogEntryType.Information, EventCodes.MajorCode.FAILED_TO_PROCESS_HINT, EventCodes.MinorCode.NONE, "hint: " + path);
      }

      #endregion
   }
}
