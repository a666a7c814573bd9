using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Ralsalia.Net.Transport
{
    /// <summary>
    /// Like AsyncStreamAdapter, for streams that allow one read beside one write but not two writes
    /// at once, such as SslStream: writes started while another is in flight wait in order and are
    /// started when it ends.
    /// </summary>
    public class ConcurrentAsyncStreamAdapter : IAsyncStream
    {
        private readonly Stream stream;
        private readonly string stringRepresentation;
        private readonly Queue<PendingWrite> pendingWrites = new Queue<PendingWrite>();
        private bool writing;

        public ConcurrentAsyncStreamAdapter(Stream stream, string stringRepresentation)
        {
            this.stream = stream;
            this.stringRepresentation = stringRepresentation;
        }

        public void BeginRead(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
        {
            stream.BeginRead(buffer, offset, count, callback, state);
        }

        public int EndRead(IAsyncResult asyncResult)
        {
            return stream.EndRead(asyncResult);
        }

        public void BeginWrite(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
        {
            var write = new PendingWrite(buffer, offset, count, callback, state);
            lock (pendingWrites)
            {
                if (writing)
                {
                    pendingWrites.Enqueue(write);
                    return;
                }
                writing = true;
            }
            Start(write);
        }

        public void EndWrite(IAsyncResult asyncResult)
        {
            var result = (WriteResult)asyncResult;
            if (result.Error != null)
            {
                throw result.Error;
            }
        }

        public override string ToString()
        {
            return stringRepresentation;
        }

        private void Start(PendingWrite write)
        {
            try
            {
                stream.BeginWrite(write.Buffer, write.Offset, write.Count, inner => OnWritten(write, inner), null);
            }
            catch (Exception e)
            {
                Complete(write, e);
            }
        }

        private void OnWritten(PendingWrite write, IAsyncResult inner)
        {
            Exception error = null;
            try
            {
                stream.EndWrite(inner);
            }
            catch (Exception e)
            {
                error = e;
            }
            Complete(write, error);
        }

        /// <summary>
        /// Starts the next queued write before reporting this one, so the order of writes is kept.
        /// </summary>
        private void Complete(PendingWrite write, Exception error)
        {
            PendingWrite next = null;
            lock (pendingWrites)
            {
                if (pendingWrites.Count > 0)
                {
                    next = pendingWrites.Dequeue();
                }
                else
                {
                    writing = false;
                }
            }
            if (next != null)
            {
                ThreadPool.QueueUserWorkItem(_ => Start(next));
            }
            write.Callback(new WriteResult(write.State, error));
        }

        private sealed class PendingWrite
        {
            public PendingWrite(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
            {
                Buffer = buffer;
                Offset = offset;
                Count = count;
                Callback = callback;
                State = state;
            }

            public byte[] Buffer { get; private set; }
            public int Offset { get; private set; }
            public int Count { get; private set; }
            public AsyncCallback Callback { get; private set; }
            public object State { get; private set; }
        }

        private sealed class WriteResult : IAsyncResult
        {
            public WriteResult(object state, Exception error)
            {
                AsyncState = state;
                Error = error;
            }

            public Exception Error { get; private set; }
            public object AsyncState { get; private set; }
            public WaitHandle AsyncWaitHandle { get { return null; } }
            public bool CompletedSynchronously { get { return false; } }
            public bool IsCompleted { get { return true; } }
        }
    }
}
