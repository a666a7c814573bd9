/*
 * Declares file and directory operations named to take effect after boot. Moves come in plain,
 * priority, irreplaceable and not-prepended forms, plus reparse moves, short names, attribute
 * copies, deletes and their undo, evict-and-move, hard links and boot records for several Windows
 * versions. Commit and UnCommit are declared alongside. IPreCommitReplacer extends the interface
 * with the hint sequences it needs.
 */
using System.Collections.Generic;

namespace Ralsalia.Desktop.Service
{
    public interface IPivotDrafter
    {
        /// <summary>
        /// Every move, evict-and-move and attribute copy takes source then target as two strings,
        /// so swapped arguments still compile. ForceShortNameAfterBoot takes target then short
        /// name, and MakeHardLinkAfterBoot takes existing then link.
        /// </summary>
        void MoveIrreplaceableFileAfterBoot(string source, string target);
        void MoveFileAfterBoot(string source, string target);
        void MovePriorityFileAfterBoot(string source, string target);
        void MovePriorityFileAfterBootNotPrepended(string source, string target);
        void MoveDirAfterBoot(string source, string target);
        void MovePriorityDirAfterBoot(string source, string target);
        void MovePriorityDirAfterBootNotPrepended(string source, string target);
        void MoveReparseDirAfterBoot(string source, string target);
        void ForceShortNameAfterBoot(string target, string shortName);
        void CopyAttributesAfterBoot(string source, string target);
        void DeleteAfterBoot(string path);
        void PriorityDeleteAfterBoot(string path);
        void UndoDeleteAfterBoot(string path);
        void EvictAndMoveFile(string source, string target);
        void EvictAndMoveFileNotPrepended(string source, string target);
        /// <summary>
        /// The two undo methods here return string sequences, while UndoDeleteAfterBoot returns
        /// nothing.
        /// </summary>
        IEnumerable<string> UndoMoveFileAfterBoot(string targetPath);
        IEnumerable<string> UndoDirectoryAfterBoot(string path);
        void MakeHardLinkAfterBoot(string existing, string link);
        /// <summary>
        /// Each of the five boot-record methods takes a disk path first and a volume path second.
        /// </summary>
        void ForceWin10BootRecords(string diskPath, string volumePath);
        void ForceWin8BootRecords(string diskPath, string volumePath);
        void ForceWin7BootRecords(string diskPath, string volumePath);
        void ForceVistaBootRecords(string diskPath, string volumePath);
        void ForceXpBootRecords(string diskPath, string volumePath);
        void Commit();
        void UnCommit();
    }

    /// <summary>
    /// Adds two read-only string sequences, plain and remold hints. By type they match the two
    /// sequences IModificationMailbox.Add accepts.
    /// </summary>
    public interface IPreCommitReplacer: IPivotDrafter
    {
        IEnumerable<string> HintsNeeded { get; }
        IEnumerable<string> RemoldHintsNeeded { get; }
    }
}
