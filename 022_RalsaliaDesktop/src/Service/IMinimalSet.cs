/*
 * Declares a disposable collector that adds path batches, returns a DynamicMinimalSet, finishes
 * collecting and can be marked overflowed.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Desktop.Service
{
    public interface IMinimalSet : IDisposable
    {
        void Add(IEnumerable<string> path);
        DynamicMinimalSet Get();
        void FinishCollecting();
        void SetOverflowed();
    }
}
