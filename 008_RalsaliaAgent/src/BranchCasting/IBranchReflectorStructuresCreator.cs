/*
 * Declares a factory for the cache, which takes a failure callback, and for a downloader bound to
 * that cache.
 */
using System;
using Ralsalia.Common.FileSystem;

namespace Ralsalia.Agent.BranchCasting
{
    public interface IBranchReflectorStructuresCreator
    {
        IBranchReflectorCache CreateCache(Action<Exception> callbackOnFailure);
        IBranchReflectorFileDownloader CreateFileDownloader(IBranchReflectorCache brCache);
    }
}
