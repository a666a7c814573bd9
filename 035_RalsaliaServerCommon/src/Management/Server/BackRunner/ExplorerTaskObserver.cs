using System;
using System.Collections.Generic;
using System.Linq;
using Ralsalia.Common.Dedup;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Server.Common.Management.Server.BackRunner
{
    /// <summary>
    /// Keeps the file streams the explorer opened in CVDs, so that a CVD about to move, or the
    /// server shutting down, closes the ones still open. A stream leaves the list when its reader
    /// closes it.
    /// </summary>
    public class ExplorerTaskObserver : IExplorerTaskObserver
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(ExplorerTaskObserver));
        private readonly List<TrackedStream> streams = new List<TrackedStream>();

        public void SignalMoveTaskCreated(PvdId cvdId)
        {
            CloseAll(s => s.CvdId == cvdId.Id);
        }

        public IFileStream OpenFileRead(PvdId cvdId, ICombinedFileOpener sourceFileOpener, string path, Signature dataSignature)
        {
            IFileStream stream = sourceFileOpener.OpenDataAccessStream(new FileProperties { path = path, signature = dataSignature, type = FileType.PlainData });
            if (stream == null)
            {
                return null;
            }
            var tracked = new TrackedStream(this, cvdId.Id, stream);
            lock (streams)
            {
                streams.Add(tracked);
            }
            return tracked;
        }

        public void Shutdown()
        {
            CloseAll(s => true);
        }

        private void CloseAll(Func<TrackedStream, bool> which)
        {
            List<TrackedStream> closing;
            lock (streams)
            {
                closing = streams.Where(which).ToList();
            }
            foreach (TrackedStream stream in closing)
            {
                try
                {
                    stream.Close();
                }
                catch (Exception e)
                {
                    logger.Warn(string.Format("Failed closing explorer stream {0}", stream.Path), e);
                }
            }
        }

        private void Forget(TrackedStream stream)
        {
            lock (streams)
            {
                streams.Remove(stream);
            }
        }

        private class TrackedStream : IFileStream
        {
            private readonly ExplorerTaskObserver observer;
            private readonly IFileStream inner;
            public readonly long CvdId;

            public TrackedStream(ExplorerTaskObserver observer, long cvdId, IFileStream inner)
            {
                this.observer = observer;
                this.inner = inner;
                CvdId = cvdId;
            }

            public void Close()
            {
                observer.Forget(this);
                inner.Close();
            }

            public void Close(Action<IoStatus> onCloseStreamComplete)
            {
                observer.Forget(this);
                inner.Close(onCloseStreamComplete);
            }

            public void Dispose()
            {
                observer.Forget(this);
                inner.Dispose();
            }

            public void BeginRead(byte[] buffer, int offset, int count, FileIoEventHandler onReadComplete, object cookie) { inner.BeginRead(buffer, offset, count, onReadComplete, cookie); }
            public void BeginWrite(byte[] buffer, int offset, int count, FileIoEventHandler onWriteComplete, object cookie) { inner.BeginWrite(buffer, offset, count, onWriteComplete, cookie); }
            public void Write(byte[] buffer, int offset, int count) { inner.Write(buffer, offset, count); }
            public int Read(byte[] buffer, int offset, int count) { return inner.Read(buffer, offset, count); }
            public void Seek(long offset) { inner.Seek(offset); }
            public void Lock(long offset, long len) { inner.Lock(offset, len); }
            public void Unlock(long offset, long len) { inner.Unlock(offset, len); }
            public void Flush() { inner.Flush(); }
            public string Path { get { return inner.Path; } }
            public long Length { get { return inner.Length; } }
            public long Position { get { return inner.Position; } }
            public void SetMetadata(MetaData metaData) { inner.SetMetadata(metaData); }
            public void SetLength(long length) { inner.SetLength(length); }
            public void SetHints(FileStreamFlags flags) { inner.SetHints(flags); }
            public FileStreamFlags GetHints() { return inner.GetHints(); }
            public Signature Signature { get { return inner.Signature; } }
            public void SetSignature(Signature sig) { inner.SetSignature(sig); }
        }
    }
}
