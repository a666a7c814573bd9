/*
 * Exposes a Stream through IAsyncStream by forwarding the Begin/End read and write calls
 * unchanged, and ToString returns a label given at construction. The IAsyncResult from the Begin
 * calls is not returned, so callers receive it in the callback and pass it to the matching End
 * method.
 */
using System;
using System.IO;

namespace Ralsalia.Net.Transport
{
    public class AsyncStreamAdapter : IAsyncStream
    {
        private readonly Stream stream;
        private readonly string stringRepresentation;

        public AsyncStreamAdapter(Stream stream, string stringRepresentation)
        {
            this.stream = stream;
            this.stringRepresentation = stringRepresentation;
        }

        public void BeginRead(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
        {
            stream.BeginRead(buffer, offset, count, callback, state);
        }

        public void BeginWrite(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
        {
            stream.BeginWrite(buffer, offset, count, callback, state);
        }

        public int EndRead(IAsyncResult asyncResult)
        {
            return stream.EndRead(asyncResult);
        }

        public void EndWrite(IAsyncResult asyncResult)
        {
            stream.EndWrite(asyncResult);
        }

        public override string ToString()
        {
            return stringRepresentation;
        }
    }
}
