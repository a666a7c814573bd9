/*
 * Mailbox for the WinPE build that stores file hints in a hint bank created at construction.
 * Withdraw, peek, dismiss and rollback are passed straight to that bank. Add turns both path
 * collections into hints and adds them in one batch; Abort does nothing.
 */
using System.Collections.Generic;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Tee;

namespace Ralsalia.Desktop.Service.WinPE
{
    public class ModificationMailboxAlloy : IModificationMailbox
    {
        IHintBank hintBank;

        public ModificationMailboxAlloy()
        {
            hintBank = T.Self.CreateHintBank();
        }

        public void Add(IEnumerable<string> legacyHints, IEnumerable<string> remoldHints)
        {
            // A null collection yields no hints. Both lists are tagged with MR_HINT_TYPE_LEGACY,
            // and the legacy paths come first in the batch.
            var hints = CreateHintList(legacyHints, DriverConstants.HintType.MR_HINT_TYPE_LEGACY);
            hints.AddRange(CreateHintList(remoldHints, DriverConstants.HintType.MR_HINT_TYPE_LEGACY));
            hintBank.Add(hints);
        }

        private List<Hint> CreateHintList(IEnumerable<string> paths, DriverConstants.HintType hintType)
        {
            var list = new List<Hint>();
            if (paths == null)
            {
                return list;
            }
            foreach (var path in paths)
            {
                list.Add(CreateHint(path, hintType));
            }
            return list;
        }

        private Hint CreateHint(string path, DriverConstants.HintType hintType)
        {
            return new Hint(path, hintType, 0); // timestampInNanoseconds is not really needed in BareMetal.
        }

        public HintsAndRenames WithdrawMail()
        {
            return hintBank.Withdraw();
        }

        public HintsAndRenames PeekMail()
        {
            return hintBank.Peek();
        }

        public void DismissLastWithdraw()
        {
            hintBank.Dismiss();
        }

        public void Rollback()
        {
            hintBank.Rollback();
        }

        public void Abort(bool graceful)
        {
        }
    }
}
