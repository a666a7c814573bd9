/*
 * Wraps another IFileStream and adds the bytes it reads to the ByteCount of a progress token, so
 * reading through it advances shared scan progress. Synchronous reads count their returned byte
 * count when it is positive. Asynchronous reads are counted in a callback wrapper before the
 * caller's callback runs. Writes and every other member pass straight to the wrapped stream
 * without touching the token.
 */
using System;
using System.IO;
using System.Security;
using System.Threading;

using Microsoft.Win32.SafeHandles;

using Ralsalia.Common.Exceptions;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Signatures;
using Ralsalia.Common;
using Ralsalia.Agent;

namespace Ralsalia.Desktop.Service
{
    public class FileStreamForSignatureScan : IFileStream
    {
        /// <summary>
        /// Pairs the token with the caller's callback. A new wrapper is made for each BeginRead,
        /// and all wrappers from one stream add to that stream's single token.
        /// </summary>
        private class FileIoEventHandlerWrapper
        {
            private IProgressToken token;
            private FileIoEventHandler inner;

            public FileIoEventHandlerWrapper(IProgressToken token, FileIoEventHandler inner)
            {
                this.token = token;
                this.inner = inner;
            }

            public void OnReadComplete(IFileStream source, IoStatus status, byte[] buffer, int byteCount, object cookie)
            {
                // Only successful completions are counted. The caller's callback below still runs
                // for every status, with the original arguments.
                if (status.IsSuccess)
                {
                    token.ByteCount += (ulong) byteCount;
                }

                inner(source, status, buffer, byteCount, cookie);
            }
        }
        private IFileStream inner;
        /// <summary>
        /// Taken once, when this stream is constructed. Every read through this instance,
        /// synchronous or asynchronous, adds to this same token.
        /// </summary>
        private IProgressToken token = T.Self.GetMarquee().ProgressToken;

        public FileStreamForSignatureScan(IFileStream inner)
        {
            this.inner = inner;
        }

        public void Dispose()
        {
            inner.Dispose();
        }

        public void BeginRead(byte[] buffer, int offset, int count, FileIoEventHandler onReadComplete, object cookie)
        {
            inner.BeginRead(buffer, offset, count, new FileIoEventHandlerWrapper(token, onReadComplete).OnReadComplete, cookie);
        }

        public void BeginWrite(byte[] buffer, int offset, int count, FileIoEventHandler onWriteComplete, object cookie)
        {
            inner.BeginWrite(buffer, offset, count, onWriteComplete, cookie);
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            inner.Write(buffer, offset, count);
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            var byteCount = inner.Read(buffer, offset, count);
            // A zero result adds nothing. A read returning 4096 raises ByteCount by 4096.
            if (byteCount > 0)
            {
                token.ByteCount += (ulong) byteCount;
            }

            return byteCount;
        }

        public void Seek(long offset)
        {
            inner.Seek(offset);
        }

        public void Lock(long offset, long len)
        {
            inner.Lock(offset, len);
        }

        public void Unlock(long offset, long len)
        {
            inner.Unlock(offset, len);
        }

        public void Flush()
        {
            inner.Flush();
        }

        public void Close()
        {
            inner.Close();
        }

        public string Path
        {
            get { return inner.Path; }
        }

        public long Length
        {
            get { return inner.Length; }
        }

        public long Position
        {
            get { return inner.Position; }
        }

        public void SetMetadata(MetaData metaData)
        {
            inner.SetMetadata(metaData);
        }

        public void SetLength(long length)
        {
            inner.SetLength(length);
        }

        public void SetHints(FileStreamFlags flags)
        {
            inner.SetHints(flags);
        }

        public FileStreamFlags GetHints()
        {
            return inner.GetHints();
        }


        public Signature Signature
        {
            get { return inner.Signature; }
        }

        public void SetSignature(Signature sig)
        {
            inner.SetSignature(sig);
        }

        /// <summary>
        /// The callback form of Close throws NotSupportedException instead of being forwarded. Only
        /// the parameterless Close reaches the wrapped stream.
        /// </summary>
        public void Close(Action<IoStatus> onCloseStreamComplete)
        {
            throw new NotSupportedException();
        }
    }
}
