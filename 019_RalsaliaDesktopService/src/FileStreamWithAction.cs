/*
 * Wraps another IFileStream and runs a caller-supplied action just before each read or write,
 * synchronous or asynchronous. It also writes debug log lines when a large file is wrapped and
 * when it is disposed. Seek, lock, flush, metadata and the other members forward without running
 * the action. Because the action runs first, an exception from it stops that I/O call from
 * reaching the wrapped stream.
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
using Ralsalia.Agent;

namespace Ralsalia.Desktop.Service
{
    public class FileStreamWithAction : IFileStream
    {
        /// <summary>
        /// This is in decimal megabytes: 50 * 1000 * 1000 = 50,000,000 bytes. A 52,428,800-byte
        /// file therefore counts as large, but one of exactly 50,000,000 bytes does not.
        /// </summary>
        private const long minimalFileSizeToReport = 50*1000*1000; // 50MB

        private static ILogger logger = LogFactory.GetLogger(typeof(FileStreamWithAction));

        private Action action;
        private IFileStream inner;
        private bool isLargeFile;

        public FileStreamWithAction(IFileStream inner, Action action)
        {
            // Decided once, from the length at construction. A later SetLength or write that
            // changes the size does not change whether Dispose logs.
            isLargeFile = inner.Length > minimalFileSizeToReport;
            if (isLargeFile)
            {
                logger.DebugFormat("Accessing large file: {0} ({1} bytes)", inner.Path, inner.Length);
            }
            this.action = action;
            this.inner = inner;
        }

        public void Dispose()
        {
            // Only Dispose logs the close. The parameterless Close forwards without a log line.
            if (isLargeFile)
            {
                logger.DebugFormat("Closed large file: {0}", inner.Path);
            }
            inner.Dispose();
        }

        public void BeginRead(byte[] buffer, int offset, int count, FileIoEventHandler onReadComplete, object cookie)
        {
            // Runs on the calling thread before the read is issued, not when it completes.
            action();
            inner.BeginRead(buffer, offset, count, onReadComplete, cookie);
        }

        public void BeginWrite(byte[] buffer, int offset, int count, FileIoEventHandler onWriteComplete, object cookie)
        {
            action();
            inner.BeginWrite(buffer, offset, count, onWriteComplete, cookie);
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            action();
            inner.Write(buffer, offset, count);
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            action();
            return inner.Read(buffer, offset, count);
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
        /// Throws NotSupportedException instead of forwarding the callback form of Close.
        /// </summary>
        public void Close(Action<IoStatus> onCloseStreamComplete)
        {
            throw new NotSupportedException();
        }
    }
}
