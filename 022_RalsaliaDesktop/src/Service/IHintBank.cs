/*
 * Declares a hint store with Add, Peek and Withdraw returning HintsAndRenames, plus parameterless
 * Dismiss and Rollback.
 */
using System.Collections.Generic;

namespace Ralsalia.Desktop.Service
{
    public interface IHintBank
    {
        HintsAndRenames Withdraw();
        HintsAndRenames Peek();
        void Dismiss();
        void Rollback();
        void Add(ICollection<Hint> hints);
    }
}
