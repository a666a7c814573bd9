/*
 * Declares a disposable sink that appends collections of string hints.
 */
using System;
using System.Collections.Generic;

namespace Ralsalia.Desktop.Service
{
    public interface IFlatHintFile : IDisposable
    {
        void AppendHints(ICollection<string> hints);
    }
}
