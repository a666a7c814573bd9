/*
 * Runs a pass over collected hints. It filters and sorts them, hands each one to a hint handler
 * that writes into a new result manifest, and then picks the renamed directories that need a full
 * re-mold. MoldHints sets the fields that every private step reads, so it must run before them,
 * and each call replaces that state with a new result manifest. RemoldDirectories is static and
 * independent: it prunes the children of the given directories from a manifest and molds each
 * directory again, with no auditor or progress token.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Ralsalia.Agent;
using Ralsalia.Common;
using Ralsalia.Common.DesktopUtils;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Manifest;
using static Ralsalia.Common.Manifest.ManifestOperations;
using Ralsalia.Common.Signatures;
using Ralsalia.Desktop.Common;
using static Ralsalia.Desktop.Common.Win32Defs;

namespace Ralsalia.Desktop.Service
{
   public class HintMolder
   {
      private readonly ILogger logger = LogFactory.GetLogger(typeof (HintMolder));
      private IVssSnapshot snapshot = T.Self.GetVssSnapshot();
      private IHintHandler hintHandler;

      private ICollection<string> hints;
      private List<string> renames;
      private IManifest resultManifest;
      private IManifest lastManifest;
      private ISieve sieve;

      public IManifest MoldHints(ISieve sieve, IManifest lastManifest, ICollection<string> hints,
                                                ICollection<string> renames, out string[] renameDirectories)
      {
         this.sieve = sieve;
         this.lastManifest = lastManifest;
         this.hints = hints;
         this.renames = new List<string>(renames);
         logger.InfoFormat("Number of hints: {0}, Number of renames: {1}",
                           hints.Count, renames.Count);
         // The handler is created first so that it and this class share the same new result
         // manifest.
         CreateHintHandler();
         FilterHints();
         HandleHints();
         // Renames are worked out only after all hints are handled, because SkipRenameDirectory
         // looks up nodes in the result manifest.
         renameDirectories = RenameDirectoriesToMold().ToArray();
         return resultManifest;
      }

      public static IManifest RemoldDirectories(ISieve sieve, IManifest source, string[] directories)
      {
         // An empty directory list returns the source manifest itself, with no pruning.
         if (directories.Length == 0)
            return source;
         IChildPrunePredicate prunePredicate = T.Self.CreateChildPrunePredicate(directories);
         IManifest filtered = T.Self.PruneFromManifest(source, prunePredicate.IsChildOf);

         foreach (var directory in directories)
         {
            // The cast expects each directory to be a container node in the pruned manifest.
            EntryContainer container = (EntryContainer) filtered.GetNode(directory);
            MoldDirectoryNoProgress(sieve, directory, container, filtered);
         }
         return filtered;
      }

      private void HandleHints()
      {
         foreach (var hint in hints)
            HandleHint(hint);
      }

      private void CreateHintHandler()
      {
         resultManifest = new Manifest();
         hintHandler = T.Self.CreateHintHandler(sieve, lastManifest, resultManifest);
      }

      private void FilterHints()
      {
         logger.DebugFormat("FilterHints: starting out with {0}", hints.Count);
         var filteredHints = new List<string>();
         foreach (var hint in hints)
            if (!ShouldSkipHint(hint))
               filteredHints.Add(hint);

         // A case-insensitive ordinal sort puts a parent before the paths under it, because a
         // prefix sorts first. For example, c:\a comes before c:\a\b, so the parent is handled
         // first.
         filteredHints.Sort(StringComparer.OrdinalIgnoreCase);
         logger.DebugFormat("FilterHints: number of hints that passed filtering {0}", filteredHints.Count);
         hints = filteredHints;
      }

      private List<string> RenameDirectoriesToMold()
      {
         var parentlessRenames = FilterOnlyParentlessRenames();
         var renameDirectories = new List<string>();

         foreach (var renameDirectory in parentlessRenames)
            if (!SkipRenameDirectory(renameDirectory))
               renameDirectories.Add(renameDirectory);
         return renameDirectories;
      }

      private bool SkipRenameDirectory(string path)
      {
         var node = resultManifest.GetNode(path);
         // A rename is dropped if it is missing from the result, is a file, is being deleted, or
         // is a reparse point.
         return node == null || node.Type == EntryType.File || node.Operation == ManifestOperation.Delete || IsReparse(node);
      }

      private bool IsReparse(ManifestNode node)
      {
         // The cast holds because the file case is ruled out earlier, through short-circuit
         // evaluation in SkipRenameDirectory.
         var parent = (EntryContainer) node;
         return (parent.Attributes & FileAttributes.ReparsePoint) != 0;
      }

      private List<string> FilterOnlyParentlessRenames()
      {
         logger.DebugFormat("Filtering {0} renames", renames.Count);
         var parentlessRenames = T.Self.GetOrphanPaths(renames);
         logger.DebugFormat("Got {0} parentless renames", parentlessRenames.Count);
         logger.VerboseFormat("Renames are: {0}", string.Join(",", parentlessRenames.ToArray()));

         return parentlessRenames;
      }

      private void HandleHint(string hint)
      {
         // These run once per hint, so a long hint list is polled for quit and paced by the
         // throttler between entries.
         T.Self.GetQuitEvent().CheckQuitEvent();
         T.Self.GetThrottler().ThrottleIo();

         hintHandler.MoldHint(hint);
      }

      private bool ShouldSkipHint(string fullPath)
      {
         if (IsVolume(fullPath))
         {
            logger.TraceFormat("Skipping file {0} (is a volume)", fullPath);
            return true;
         }

         if (!snapshot.InSnapshot(fullPath))
         {
            logger.TraceFormat("Skipping file {0} (not in volume)", fullPath);
            return true;
         }

         return false;
      }

      private bool IsVolume(string path)
      {
         // Any two-character path counts as a volume, such as c: or d:. The three-character c:\
         // does not.
         return path.Length == "c:".Length;
      }

      private static void MoldDirectoryNoProgress(ISieve sieve, string path, EntryContainer entry, IManifest manifest)
      {
         IFileAccessAuditor nullAuditor = null;
         IProgressToken nullProgress = null;
         T.Self.MoldDirectory(sieve, manifest, path, entry, nullAuditor, nullProgress);
      }
   }
}
