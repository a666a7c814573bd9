/*
 * Declares a pool that file handles join and that can be shut down, waiting for completion.
 */
using System;

namespace Ralsalia.Common.FileSystem
{
    public interface IIoThreadPool
    {
        void AttachFileHandleToPool(IntPtr fileHandle);
        void ShutdownAndWaitForCompletion();
    }
}
