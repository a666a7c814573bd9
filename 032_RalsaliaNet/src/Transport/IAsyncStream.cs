/*
 * Follows the Begin/End asynchronous pattern: BeginRead and BeginWrite return nothing, the
 * callback receives the IAsyncResult, and the matching EndRead or EndWrite takes it.
 */
using System;

namespace Ralsalia.Net.Transport
{
    public interface IAsyncStream
    {
        void BeginRead(byte[] buffer, int offset, int count, AsyncCallback callback, object state);
        void BeginWrite(byte[] buffer, int offset, int count, AsyncCallback callback, object state);
        int EndRead(IAsyncResult asyncResult);
        void EndWrite(IAsyncResult asyncResult);
    }
}
