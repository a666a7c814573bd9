using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// Drafts the file operations the pivot carries out at the next boot, before Windows uses the
    /// files. Operations are kept in order; Commit adds them to the pivot file in the system
    /// folder (written to the temp file in the data dir first, then moved into place), and
    /// UnCommit removes the pivot file. The file holds one operation a line: its kind, source and
    /// target, tab-separated.
    /// </summary>
    public class PivotDrafter : IPivotDrafter
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(PivotDrafter));

        private class Operation
        {
            public string Kind;
            public string Source;
            public string Target;
        }

        private readonly List<Operation> operations = new List<Operation>();
        private readonly IPathLore pathLore = T.Self.GetPathLore();

        private void Add(string kind, string source, string target)
        {
            operations.Add(new Operation { Kind = kind, Source = source ?? "", Target = target ?? "" });
        }

        public void MoveIrreplaceableFileAfterBoot(string source, string target) { Add("MoveIrreplaceableFile", source, target); }
        public void MoveFileAfterBoot(string source, string target) { Add("MoveFile", source, target); }
        public void MovePriorityFileAfterBoot(string source, string target) { Add("MovePriorityFile", source, target); }
        public void MovePriorityFileAfterBootNotPrepended(string source, string target) { Add("MovePriorityFileNotPrepended", source, target); }
        public void MoveDirAfterBoot(string source, string target) { Add("MoveDir", source, target); }
        public void MovePriorityDirAfterBoot(string source, string target) { Add("MovePriorityDir", source, target); }
        public void MovePriorityDirAfterBootNotPrepended(string source, string target) { Add("MovePriorityDirNotPrepended", source, target); }
        public void MoveReparseDirAfterBoot(string source, string target) { Add("MoveReparseDir", source, target); }
        public void ForceShortNameAfterBoot(string target, string shortName) { Add("ForceShortName", shortName, target); }
        public void CopyAttributesAfterBoot(string source, string target) { Add("CopyAttributes", source, target); }
        public void DeleteAfterBoot(string path) { Add("Delete", null, path); }
        public void PriorityDeleteAfterBoot(string path) { Add("PriorityDelete", null, path); }
        public void EvictAndMoveFile(string source, string target) { Add("EvictAndMoveFile", source, target); }
        public void EvictAndMoveFileNotPrepended(string source, string target) { Add("EvictAndMoveFileNotPrepended", source, target); }
        public void MakeHardLinkAfterBoot(string existing, string link) { Add("MakeHardLink", existing, link); }
        public void ForceWin10BootRecords(string diskPath, string volumePath) { Add("ForceWin10BootRecords", diskPath, volumePath); }
        public void ForceWin8BootRecords(string diskPath, string volumePath) { Add("ForceWin8BootRecords", diskPath, volumePath); }
        public void ForceWin7BootRecords(string diskPath, string volumePath) { Add("ForceWin7BootRecords", diskPath, volumePath); }
        public void ForceVistaBootRecords(string diskPath, string volumePath) { Add("ForceVistaBootRecords", diskPath, volumePath); }
        public void ForceXpBootRecords(string diskPath, string volumePath) { Add("ForceXpBootRecords", diskPath, volumePath); }

        /// <summary>
        /// Drops the delete operations drafted for path.
        /// </summary>
        public void UndoDeleteAfterBoot(string path)
        {
            operations.RemoveAll(o => o.Kind.EndsWith("Delete") && Same(o.Target, path));
        }

        /// <summary>
        /// Drops the operations drafted onto targetPath and gives back their sources.
        /// </summary>
        public IEnumerable<string> UndoMoveFileAfterBoot(string targetPath)
        {
            return Undo(o => Same(o.Target, targetPath));
        }

        /// <summary>
        /// Drops the operations drafted onto path or below it and gives back their sources.
        /// </summary>
        public IEnumerable<string> UndoDirectoryAfterBoot(string path)
        {
            string prefix = path.TrimEnd('\\') + "\\";
            return Undo(o => Same(o.Target, path) || o.Target.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
        }

        private IEnumerable<string> Undo(Predicate<Operation> match)
        {
            var undone = operations.FindAll(match);
            operations.RemoveAll(match);
            return undone.Select(o => o.Source).Where(s => s.Length > 0).ToList();
        }

        private static bool Same(string left, string right)
        {
            return String.Equals(left, right, StringComparison.OrdinalIgnoreCase);
        }

        public void Commit()
        {
            string pivotPath = pathLore.GetPath(SpecialPath.PivotFilePath);
            string tempPath = pathLore.GetPath(SpecialPath.PivotTempFilePath);
            var lines = new List<string>();
            if (File.Exists(pivotPath))
            {
                lines.AddRange(File.ReadAllLines(pivotPath, Encoding.UTF8));
            }
            lines.AddRange(operations.Select(o => String.Join("\t", o.Kind, o.Source, o.Target)));
            File.WriteAllLines(tempPath, lines, Encoding.UTF8);
            if (File.Exists(pivotPath))
            {
                File.Delete(pivotPath);
            }
            File.Move(tempPath, pivotPath);
            logger.InfoFormat("Pivot committed: {0} operations in {1}", lines.Count, pivotPath);
            operations.Clear();
        }

        public void UnCommit()
        {
            string pivotPath = pathLore.GetPath(SpecialPath.PivotFilePath);
            if (File.Exists(pivotPath))
            {
                File.Delete(pivotPath);
                logger.InfoFormat("Pivot uncommitted: {0} deleted", pivotPath);
            }
        }
    }
}
