/*
 * Declares a mailbox that takes separate legacy and remold hint sequences. WithdrawMail and
 * PeekMail return HintsAndRenames; the last withdraw can be dismissed, and the mailbox can be
 * rolled back and aborted.
 */
using System.Collections.Generic;

namespace Ralsalia.Desktop.Service
{
    public interface IModificationMailbox
    {
        void Add(IEnumerable<string> legacyHints, IEnumerable<string> remoldHints);
        HintsAndRenames WithdrawMail();
        HintsAndRenames PeekMail();
        void DismissLastWithdraw();
        void Rollback();
        void Abort(bool graceful);
    }
}
