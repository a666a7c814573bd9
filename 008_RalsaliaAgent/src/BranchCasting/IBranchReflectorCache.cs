/*
 * Declares a size-bounded local files cache that can be loaded, unloaded and cleared, and that
 * hands out writers for adding files.
 */
using System;
using Ralsalia.Common;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Agent.BranchCasting
{
    /// <summary>
    /// Completion callback for BeginWrite, which receives the writer, the I/O status, the buffer,
    /// the byte count and the cookie that was passed in.
    /// </summary>
    public delegate void BranchReflectorCacheWriteHandler(IBranchReflectorCacheWriter source, IoStatus status, byte[] buffer, int byteCount, object cookie);

    public interface IBranchReflectorCacheWriter : IDisposable
    {
        void Write(byte[] buffer, int offset, int count);
        void BeginWrite(byte[] buffer, int offset, int count, BranchReflectorCacheWriteHandler onWriteComplete, object cookie);
        void Seek(long offset);
        void Close();
    }

    public interface IBranchReflectorCache : ILocalFilesCache
    {
        long MaxSize { get; set; }

        void Load();
        void Unload();
        void Clear();
        IBranchReflectorCacheWriter AddFile(string originalPath);
    }
}
