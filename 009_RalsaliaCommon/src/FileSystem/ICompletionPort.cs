/*
 * Declares a completion port to which file handles are attached and on which events are posted.
 * Events are taken with a millisecond wait, and the port is then closed.
 */
using System;

namespace Ralsalia.Common.FileSystem
{
    public interface ICompletionPort
    {
        void AttachFileHandleToPool(IntPtr fileHandle);
        void PostEvent(uint numberOfBytesTransferred, IntPtr completionKey, IntPtr overlapped);
        bool GetEvent(out uint numberOfBytes, out IntPtr completionKey, out IntPtr overlapped, uint milliseconds);
        void Close();
    }
}
