/*
 * Declares a disposable hint file that appends single hints or collections and reports NumHints as
 * an unsigned count.
 */
using System;
using System.Collections.Generic;

namespace Ralsalia.Desktop.Service
{
    public interface IHintFile : IDisposable
    {
        void AppendHints(ICollection<Hint> hints);
        void AppendHint(Hint hint);
        uint NumHints { get; }
    }
}
