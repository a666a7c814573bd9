/*
 * Wraps another pivot drafter and records which paths each scheduled after-boot action touches.
 * Every method forwards to the inner drafter first and records only after that call returns, so a
 * call that throws leaves the lists unchanged. Most paths go into hintsNeeded. Directory moves
 * other than reparse-directory moves put their target into remoldHintsNeeded instead. The boot
 * record methods and Commit forward without recording anything, and PreCommitHook reads both lists
 * through the properties after the injector finishes.
 */
using System.Collections.Generic;

namespace Ralsalia.Desktop.Service
{
    public class PreCommitReplacer : IPreCommitReplacer, IPivotDrafter
    {
        /// <summary>
        /// Receives every forwarded call; this class adds only bookkeeping around it.
        /// </summary>
        private IPivotDrafter innerPivotDrafter;

        /// <summary>
        /// Paths affected by scheduled actions, kept in call order with duplicates included.
        /// </summary>
        private List<string> hintsNeeded;

        /// <summary>
        /// remoldHints keep track of pivots that add files and directories. These hint files will
        /// need to be removed when this precommit is un-done (currently the "un-do" part is still
        /// unimplemented).
        /// </summary>
        private List<string> remoldHintsNeeded;

        public PreCommitReplacer(IPivotDrafter innerPivotDrafter)
        {
            this.innerPivotDrafter = innerPivotDrafter;

            hintsNeeded = new List<string>();
            remoldHintsNeeded = new List<string>();
        }

        /// <summary>
        /// Both source and target are recorded, source first; the other file moves and
        /// evict-and-move calls record their two paths the same way.
        /// </summary>
        public void MoveIrreplaceableFileAfterBoot(string source, string target)
        {
            innerPivotDrafter.MoveIrreplaceableFileAfterBoot(source, target);

            hintsNeeded.Add(source);
            hintsNeeded.Add(target);
        }

        public void MoveFileAfterBoot(string source, string target)
        {
            innerPivotDrafter.MoveFileAfterBoot(source, target);

            hintsNeeded.Add(source);
            hintsNeeded.Add(target);
        }

        public void MovePriorityFileAfterBoot(string source, string target)
        {
            innerPivotDrafter.MovePriorityFileAfterBoot(source, target);

            hintsNeeded.Add(source);
            hintsNeeded.Add(target);
        }

        public void MovePriorityFileAfterBootNotPrepended(string source, string target)
        {
            innerPivotDrafter.MovePriorityFileAfterBootNotPrepended(source, target);

            hintsNeeded.Add(source);
            hintsNeeded.Add(target);
        }

        /// <summary>
        /// The source goes to hintsNeeded and the target goes to remoldHintsNeeded. The two
        /// priority directory variants below follow the same split.
        /// </summary>
        public void MoveDirAfterBoot(string source, string target)
        {
            innerPivotDrafter.MoveDirAfterBoot(source, target);

            hintsNeeded.Add(source);
            remoldHintsNeeded.Add(target);
        }

        public void MovePriorityDirAfterBoot(string source, string target)
        {
            innerPivotDrafter.MovePriorityDirAfterBoot(source, target);

            hintsNeeded.Add(source);
            remoldHintsNeeded.Add(target);
        }

        public void MovePriorityDirAfterBootNotPrepended(string source, string target)
        {
            innerPivotDrafter.MovePriorityDirAfterBootNotPrepended(source, target);

            hintsNeeded.Add(source);
            remoldHintsNeeded.Add(target);
        }

        /// <summary>
        /// Unlike the other directory moves, a reparse directory move records both paths in
        /// hintsNeeded.
        /// </summary>
        public void MoveReparseDirAfterBoot(string source, string target)
        {
            innerPivotDrafter.MoveReparseDirAfterBoot(source, target);

            hintsNeeded.Add(source);
            hintsNeeded.Add(target);
        }

        /// <summary>
        /// Only the target is recorded; the short name itself is not added.
        /// </summary>
        public void ForceShortNameAfterBoot(string target, string shortName)
        {
            innerPivotDrafter.ForceShortNameAfterBoot(target, shortName);

            hintsNeeded.Add(target);
        }

        /// <summary>
        /// Only the target is recorded, not the source.
        /// </summary>
        public void CopyAttributesAfterBoot(string source, string target)
        {
            innerPivotDrafter.CopyAttributesAfterBoot(source, target);

            hintsNeeded.Add(target);
        }

        public void DeleteAfterBoot(string path)
        {
            innerPivotDrafter.DeleteAfterBoot(path);

            hintsNeeded.Add(path);
        }

        public void PriorityDeleteAfterBoot(string path)
        {
            innerPivotDrafter.PriorityDeleteAfterBoot(path);

            hintsNeeded.Add(path);
        }

        public void UndoDeleteAfterBoot(string path)
        {
            innerPivotDrafter.UndoDeleteAfterBoot(path);

            hintsNeeded.Add(path);
        }

        public void EvictAndMoveFile(string source, string target)
        {
            innerPivotDrafter.EvictAndMoveFile(source, target);

            hintsNeeded.Add(source);
            hintsNeeded.Add(target);
        }

        public void EvictAndMoveFileNotPrepended(string source, string target)
        {
            innerPivotDrafter.EvictAndMoveFileNotPrepended(source, target);

            hintsNeeded.Add(source);
            hintsNeeded.Add(target);
        }

        /// <summary>
        /// Appends each element in order. It expects a non-null sequence, since foreach over null
        /// throws.
        /// </summary>
        private void AddHints(IEnumerable<string> hintsToAdd)
        {
            foreach (string hint in hintsToAdd)
            {
                hintsNeeded.Add(hint);
            }
        }

        /// <summary>
        /// The undo hints from the inner drafter are both recorded and returned. A lazily built
        /// sequence is therefore enumerated once here and again by any caller that reads it.
        /// </summary>
        public IEnumerable<string> UndoMoveFileAfterBoot(string targetPath)
        {
            IEnumerable<string> undoHints = innerPivotDrafter.UndoMoveFileAfterBoot(targetPath);

            AddHints(undoHints);

            return undoHints;
        }

        public IEnumerable<string> UndoDirectoryAfterBoot(string path)
        {
            IEnumerable<string> undoHints = innerPivotDrafter.UndoDirectoryAfterBoot(path);

            AddHints(undoHints);

            return undoHints;
        }

        /// <summary>
        /// Only the new link path is recorded, not the existing file.
        /// </summary>
        public void MakeHardLinkAfterBoot(string existing, string link)
        {
            innerPivotDrafter.MakeHardLinkAfterBoot(existing, link);

            hintsNeeded.Add(link);
        }

        /// <summary>
        /// Boot record changes are forwarded without adding any hint, as are the other
        /// Force...BootRecords methods.
        /// </summary>
        public void ForceWin10BootRecords(string diskPath, string volumePath)
        {
            innerPivotDrafter.ForceWin10BootRecords(diskPath, volumePath);
        }

        public void ForceWin8BootRecords(string diskPath, string volumePath)
        {
            innerPivotDrafter.ForceWin8BootRecords(diskPath, volumePath);
        }

        public void ForceWin7BootRecords(string diskPath, string volumePath)
        {
            innerPivotDrafter.ForceWin7BootRecords(diskPath, volumePath);
        }

        public void ForceVistaBootRecords(string diskPath, string volumePath)
        {
            innerPivotDrafter.ForceVistaBootRecords(diskPath, volumePath);
        }

        public void ForceXpBootRecords(string diskPath, string volumePath)
        {
            innerPivotDrafter.ForceXpBootRecords(diskPath, volumePath);
        }

        /// <summary>
        /// Forwards directly, and the recorded hints stay readable afterwards.
        /// </summary>
        public void Commit()
        {
            innerPivotDrafter.Commit();
        }

        public void UnCommit()
        {
        }

        /// <summary>
        /// Returns the live list rather than a copy, so later calls on this replacer still change
        /// what an earlier reader sees.
        /// </summary>
        public IEnumerable<string> HintsNeeded
        {
            get { return hintsNeeded; }
        }

        public IEnumerable<string> RemoldHintsNeeded
        {
            get { return remoldHintsNeeded; }
        }
    }
}
