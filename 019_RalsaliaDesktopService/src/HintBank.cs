/*
 * Tracks the file paths seen in hints during a scan round, plus open counts per file index number.
 * Every hint is also appended to a volatile binary file so a restart can replay it. Withdraw
 * starts a round: the volatile file becomes the backup and the collected paths are handed out.
 * Dismiss ends the round successfully and drops the backup. Rollback merges backup and volatile
 * file back into one and replays it. Every public method except UnlockedRollback takes lockObject.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;

using log4net.Config;

using Ralsalia.Common;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Notification;
using Ralsalia.Common.DesktopUtils;
using System.Collections;
using static Ralsalia.Desktop.Common.EventCodes;
using Synchronizer = Ralsalia.Desktop.Common.Synchronizer;

namespace Ralsalia.Desktop.Service
{
    public class HintBank : IHintBank
    {
        /// <summary>
        /// Set by Withdraw and cleared by Dismiss or Rollback. A Withdraw while it is set throws
        /// HintBankException.
        /// </summary>
        private bool withdrawn = false;
        private HintsAndRenames currentHints;
        private IHintFile hintFile;
        private readonly ILogger logger = LogFactory.GetLogger(typeof(HintBank));
        private IWin32FileSystem win32FileSystem = T.Self.GetWin32FileSystem();
        private IPathLore paths = T.Self.GetPathLore();
        /// <summary>
        /// Accounts keyed by hint index number. Each holds a count kept by open and close hints,
        /// plus the file names seen for that index.
        /// </summary>
        private Dictionary<UInt64, HintAccount> newHints = new Dictionary<UInt64, HintAccount>();
        private Object lockObject = new Object();
        private IContainer container = T.Self.GetContainer();

        public HintBank()
        {
            currentHints = NewHintAndRenames();
            // Without AfterBoot, the files are replayed together with their accounts. After boot,
            // only paths survive: the volatile and backup files are merged, flattened with the
            // pivot flat hints into currentHints, and rewritten as legacy hints with index 0. The
            // backup and pivot files are then deleted, so no accounts are carried over.
            if (container.AfterBoot == false)
            {
                logger.InfoFormat("Not after boot - roll back hints.");
                UnlockedRollback();
            }
            else
            {
                logger.InfoFormat("After boot.");
                MergeAllHintsToBackup();

                ReadPersistentHintData();

                DeleteAllBackupFiles();
            }
        }

        private uint MaxPersistedHints
        {
            get { return (uint)T.Self.GetConfiguration().GetConfigInt("maxPersistedHints"); }
        }

        private void ReadPersistentHintData()
        {
            MergeFlatHints(paths.GetPath(SpecialPath.PivotHintsPath), currentHints.hints);
            SafeReadAllHints(paths.GetPath(SpecialPath.HintsBackupPath), Flatten);
            var legacy = ToLegacy(currentHints);

            hintFile = T.Self.OpenHintFile(paths.GetPath(SpecialPath.HintsPath));
            hintFile.AppendHints(legacy);
        }

        /// <summary>
        /// Each hint adds its path, and only a hint whose type is exactly RENAME also adds a
        /// rename. No account is built.
        /// </summary>
        private void Flatten(Hint hint)
        {
            currentHints.hints.Add(hint.FilePath);
            if (hint.HintType == DriverConstants.HintType.MR_HINT_TYPE_RENAME)
            {
                currentHints.renames.Add(hint.FilePath);
            }
        }

        private HintsAndRenames NewHintAndRenames()
        {
            return new HintsAndRenames
                   {
                       hints = new HashSet<string>(),
                       renames = new HashSet<string>()
                   };
        }

        /// <summary>
        /// Paths become OPEN|LEGACY hints and renames become RENAME hints, all with index number 0.
        /// For example, 3 paths and 1 rename give 4 hints.
        /// </summary>
        private ICollection<Hint> ToLegacy(HintsAndRenames hintsAndRenames)
        {
            var result = new List<Hint>();
            foreach (var hint in hintsAndRenames.hints)
            {
                result.Add(new Hint(hint, DriverConstants.HintType.MR_HINT_TYPE_OPEN | DriverConstants.HintType.MR_HINT_TYPE_LEGACY, 0));
            }

            foreach (var rename in hintsAndRenames.renames)
            {
                result.Add(new Hint(rename, DriverConstants.HintType.MR_HINT_TYPE_RENAME, 0));
            }

            return result;
        }

        private void DeleteAllBackupFiles()
        {
            SafeDeleteFile(paths.GetPath(SpecialPath.PivotHintsPath));
            SafeDeleteFile(paths.GetPath(SpecialPath.HintsBackupPath));
        }

        /// <summary>
        /// The volatile hints go after whatever the backup already holds. The delete that follows
        /// is not wrapped like SafeDeleteFile, so a Win32Exception from it propagates.
        /// </summary>
        private void MergeAllHintsToBackup()
        {
            using (var backupHintFile = T.Self.OpenHintFile(paths.GetPath(SpecialPath.HintsBackupPath)))
            {
                SafeReadAllHints(paths.GetPath(SpecialPath.HintsPath), backupHintFile.AppendHint);
            }

            win32FileSystem.DeleteFile(paths.GetPath(SpecialPath.HintsPath));
        }

        public HintsAndRenames Withdraw()
        {
            using (new Synchronizer(lockObject))
            {
                if (withdrawn)
                {
                    throw new HintBankException();
                }

                withdrawn = true;
                // The volatile file becomes the backup until Dismiss deletes it or Rollback merges
                // it back.
                SwitchHintFile();
                // Runs before currentHints is replaced, so every account's names end up in the
                // returned set.
                TallyHintAccounts();
                var oldHints = currentHints;
                currentHints = NewHintAndRenames();
                return oldHints;
            }
        }

        public HintsAndRenames Peek()
        {
            using (new Synchronizer(lockObject))
            {
                // Copies are taken under the lock, so later Adds do not change the caller's
                // snapshot.
                return new HintsAndRenames
                       {
                           hints = new HashSet<string>(currentHints.hints),
                           renames = new HashSet<string>(currentHints.renames),
                       };
            }
        }

        /// <summary>
        /// The round succeeded, so the backup is dropped. SwitchHintFile left the volatile file
        /// without the still-open accounts, so it is rewritten as the accounts followed by this
        /// round's paths; the opens and closes appended since Withdraw are already in the accounts
        /// and would count twice on a replay.
        /// </summary>
        public void Dismiss()
        {
            using (new Synchronizer(lockObject))
            {
                withdrawn = false;
                SafeDeleteFile(paths.GetPath(SpecialPath.HintsBackupPath));
                StartEmptyHintFile();
                PersistOpenHints();
                hintFile.AppendHints(ToLegacy(currentHints));
            }
        }

        /// <summary>
        /// Appends straight to the hint file, skipping the overflow check and ProcessNewHints,
        /// since these accounts are already in memory.
        /// </summary>
        private void PersistOpenHints()
        {
            var hints = new List<Hint>();
            foreach (var key in newHints.Keys)
            {
                PersistHintAccount(hints, key, newHints[key]);
            }

            hintFile.AppendHints(hints);
        }

        /// <summary>
        /// Writes RefCount OPEN hints under one arbitrary name. Only for accounts with more than
        /// one name does it add a RENAME hint per name. All carry the account's index number, so
        /// RefCount 2 with names a and b gives two OPENs and two RENAMEs.
        /// </summary>
        private void PersistHintAccount(ICollection<Hint> hints, UInt64 key, HintAccount account)
        {
            var anyFileName = AxiomOfChoice(account.FileNames);

            for (var i = 0; i < account.RefCount; ++i)
            {
                hints.Add(new Hint(anyFileName, DriverConstants.HintType.MR_HINT_TYPE_OPEN, key));                
            }

            if (account.FileNames.Count == 1)
            {
                return;
            }

            foreach (var filename in account.FileNames)
            {
                hints.Add(new Hint(filename, DriverConstants.HintType.MR_HINT_TYPE_RENAME, key));
            }
        }

        public void Rollback()
        {
            using (new Synchronizer(lockObject))
            {
                UnlockedRollback();
            }
        }

        /// <summary>
        /// Takes no lock: Rollback wraps it, and the constructor calls it. The older backup is
        /// merged first, with the volatile hints appended after it. The result is then moved back
        /// to the volatile path, replayed and reopened.
        /// </summary>
        public void UnlockedRollback()
        {
            withdrawn = false;
            if (hintFile != null)
            {
                hintFile.Dispose();
            }
            MergeAllHintsToBackup();
            MoveBackupToHints();
            ReloadHints();
            hintFile = T.Self.OpenHintFile(paths.GetPath(SpecialPath.HintsPath));
        }

        private void MoveBackupToHints()
        {
            win32FileSystem.MoveFile(paths.GetPath(SpecialPath.HintsBackupPath), paths.GetPath(SpecialPath.HintsPath));
        }

        private void ReloadHints()
        {
            // Accounts are rebuilt from nothing, while currentHints keeps its paths and gains the
            // replayed ones.
            newHints = new Dictionary<ulong, HintAccount>();
            SafeReadAllHints(paths.GetPath(SpecialPath.HintsPath), ProcessNewHint);
        }

        public void Add(ICollection<Hint> hints)
        {
            using (new Synchronizer(lockObject))
            {
                UnlockedAdd(hints);
            }
        }

        private void UnlockedAdd(ICollection<Hint> hints)
        {
            // The overflow check comes first, so a batch that triggers a restart is written into
            // the new, empty file.
            HandleHintsOverflow(hints);
            ProcessNewHints(hints);
            hintFile.AppendHints(hints);
        }

        /// <summary>
        /// A configured maximum of 0 disables this check. With a maximum of 1000, 990 hints
        /// persisted and a batch of 20, the total of 1010 exceeds it. Light scan mode is then set
        /// and the file restarts with NumHints 0. Hints held in memory are kept.
        /// </summary>
        private void HandleHintsOverflow(ICollection<Hint> hints)
        {
            if (MaxPersistedHints == 0)
            {
                return;
            }
            if (hintFile.NumHints + hints.Count <= MaxPersistedHints)
            {
                return;
            }

            logger.WarnFormat("Hints overflow detected: NumHints = {0}, Count = {1}, Max = {2}", hintFile.NumHints,
                              hints.Count, MaxPersistedHints);
            container.SetLightScanMode();
            StartEmptyHintFile();
        }

        /// <summary>
        /// Closes the volatile hint file, deletes it and opens it again empty.
        /// </summary>
        private void StartEmptyHintFile()
        {
            hintFile.Dispose();
            SafeDeleteFile(paths.GetPath(SpecialPath.HintsPath));
            hintFile = T.Self.OpenHintFile(paths.GetPath(SpecialPath.HintsPath));
        }

        /// <summary>
        /// Example: account 7 has RefCount 0 and name x, and account 9 has RefCount 1 and names y
        /// and z. Then x, y and z join the paths, and only account 9 stays.
        /// </summary>
        private void TallyHintAccounts()
        {
            var newHintsToKeep = new Dictionary<UInt64, HintAccount>();
            foreach (var key in newHints.Keys)
            {
                var account = newHints[key];
                currentHints.hints.UnionWith(account.FileNames);
                if (account.RefCount > 0)
                {
                    newHintsToKeep[key] = account;
                }
            }

            newHints = newHintsToKeep;
        }

        private void AddOpenHint(UInt64 indexNumber, string filePath)
        {
            if (!newHints.ContainsKey(indexNumber))
            {
                newHints[indexNumber] = new HintAccount();
            }

            var account = newHints[indexNumber];
            account.Increment(filePath);
            logger.VerboseFormat("IndexNumber {0}, RefCount {1}", indexNumber, account.RefCount);
        }

        /// <summary>
        /// Closes for an unknown index, or for an account already at RefCount 0, are logged and
        /// ignored.
        /// </summary>
        private void AddCloseHint(UInt64 indexNumber, string filePath)
        {
            if (!newHints.ContainsKey(indexNumber))
            {
                logger.TraceFormat("Dropping close hint IndexNumber {0}, file name {1}", indexNumber, filePath);
                return;
            }

            var account = newHints[indexNumber];
            if (account.RefCount == 0)
            {
                logger.TraceFormat("Too many close hints for IndexNumber {0}, file name {1}", indexNumber, filePath);
                return;
            }

            account.Decrement(filePath);
            logger.VerboseFormat("IndexNumber {0}, RefCount {1}", indexNumber, account.RefCount);
        }

        /// <summary>
        /// The rename is recorded even when no account exists for the index. Only adding the name
        /// to an account needs one.
        /// </summary>
        private void AddRenameHint(UInt64 indexNumber, string filePath)
        {
            currentHints.renames.Add(filePath);
            if (!newHints.ContainsKey(indexNumber))
            {
                logger.TraceFormat("Dropping rename hint IndexNumber {0}, file name {1}", indexNumber, filePath);
                return;
            }

            newHints[indexNumber].AddFileName(filePath);
        }

        private void ProcessNewHints(ICollection<Hint> hints)
        {
            foreach (var hint in hints)
            {
                ProcessNewHint(hint);
            }
        }

        private void ProcessNewHint(Hint hint)
        {
            currentHints.hints.Add(hint.FilePath);

            // Types are matched exactly. A hint matching none of these cases only adds its path.
            switch (hint.HintType)
            {
                case DriverConstants.HintType.MR_HINT_TYPE_OPEN:
                    AddOpenHint(hint.IndexNumber, hint.FilePath);
                    break;

                case DriverConstants.HintType.MR_HINT_TYPE_CLOSE:
                    AddCloseHint(hint.IndexNumber, hint.FilePath);
                    break;

                case DriverConstants.HintType.MR_HINT_TYPE_RENAME:
                    AddRenameHint(hint.IndexNumber, hint.FilePath);
                    break;
            }
        }

        private void MergeFlatHints(string path, HashSet<string> hints)
        {
            var loadedHints = SafeReadFlatHints(path);
            hints.UnionWith(loadedHints);
        }

        /// <summary>
        /// Only Win32Exception is swallowed; other exception types propagate.
        /// </summary>
        private void SafeDeleteFile(string path)
        {
            try
            {
                win32FileSystem.DeleteFile(path);
            }
            catch (Win32Exception)
            {
            }
        }

        private HashSet<string> SafeReadFlatHints(string path)
        {
            try
            {
                return T.Self.ReadAllFlatHintFile(path);
            }
            catch (Exception e)
            {
                logger.TraceFormat("Exception reading flat hints {0}", e);
                return new HashSet<string>();
            }
        }

        /// <summary>
        /// Any exception ends the read and is logged at trace level. Nothing the action already did
        /// is undone.
        /// </summary>
        private void SafeReadAllHints(string path, Action<Hint> action)
        {
            try
            {
                T.Self.ReadAllHints(path, action);
            }
            catch (Exception e)
            {
                logger.TraceFormat("Exception reading hints {0}", e);
            }
        }

        /// <summary>
        /// Returns the first element in the set's enumeration order, or null for an empty set.
        /// </summary>
        private string AxiomOfChoice(HashSet<string> set)
        {
            foreach (var element in set)
            {
                return element;
            }

            return null;
        }

        private void SwitchHintFile()
        {
            hintFile.Dispose();
            win32FileSystem.MoveFile(paths.GetPath(SpecialPath.HintsPath), paths.GetPath(SpecialPath.HintsBackupPath));
            hintFile = T.Self.OpenHintFile(paths.GetPath(SpecialPath.HintsPath));
        }
    }
}
