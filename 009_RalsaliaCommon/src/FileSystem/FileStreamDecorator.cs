/*
 * Wraps another IFileStream and forwards every operation to it, so a subclass can override only
 * the virtual members it needs to change. Reads and writes pass through unchanged, but their
 * completion callbacks are rerouted so the caller sees the decorator, not the inner stream, as the
 * source. Path and ToString come from the path given at construction rather than from the wrapped
 * stream.
 */
using System;
using Ralsalia.Common;

namespace Ralsalia.Common.FileSystem
{
    public class FileStreamDecorator : IFileStream
    {
        protected readonly string path;
        /// <summary>
        /// The wrapped stream; all I/O and state queries go to it.
        /// </summary>
        protected readonly IFileStream srcStream;

        public FileStreamDecorator(string path, IFileStream srcStream)
        {
            this.srcStream = srcStream;
            this.path = path;

        }

        /// <summary>
        /// Disposing the decorator disposes the wrapped stream too, so the decorator owns it.
        /// </summary>
        public virtual void Dispose()
        {
            srcStream.Dispose();
        }

        /// <summary>
        /// Each call gets its own handler holding the caller's callback; the cookie goes straight
        /// to the inner stream, which hands it back on completion.
        /// </summary>
        public virtual void BeginRead(byte[] buffer, int offset, int count, FileIoEventHandler onReadComplete, object cookie)
        {
            IoItemCompleteHandler handler=new IoItemCompleteHandler(onReadComplete,this);
            srcStream.BeginRead(buffer, offset, count, handler.OnComplete, cookie);
        }

        public virtual void BeginWrite( byte[] buffer, int offset, int count, FileIoEventHandler onWriteComplete,object cookie)
        {
            IoItemCompleteHandler handler = new IoItemCompleteHandler(onWriteComplete,this);
            srcStream.BeginWrite(buffer, offset, count, handler.OnComplete, cookie);
        }

        public virtual void Write(byte[] buffer, int offset, int count)
        {
            srcStream.Write(buffer, offset, count);
        }

        public virtual int Read(byte[]buffer,int offset,int count)
        {
            return srcStream.Read(buffer, offset, count);
        }

        public virtual void Seek(long offset)
        {
            srcStream.Seek(offset);
        }

        public virtual void Lock(long offset, long len)
        {
            srcStream.Lock(offset, len);
        }

        public virtual void Unlock(long offset, long len)
        {
            srcStream.Unlock(offset,len);
        }

        public virtual void Flush()
        {
            srcStream.Flush();
        }

        public virtual void Close()
        {
            srcStream.Close();
        }

        /// <summary>
        /// Not virtual and not forwarded: returns the path given to the constructor.
        /// </summary>
        public string Path
        {
            get { return path; }
        }

        public virtual long Length
        {
            get { return srcStream.Length; }
        }

        public virtual long Position
        {
            get { return srcStream.Position; }
        }

        public virtual void SetMetadata(MetaData metaData)
        {
            srcStream.SetMetadata(metaData);
        }

        public virtual void SetLength(long length)
        {
            this.srcStream.SetLength(length);
        }


        public virtual void SetHints(FileStreamFlags flags)
        {
             this.srcStream.SetHints(flags);
        }

        public virtual FileStreamFlags GetHints()
        {
            return this.srcStream.GetHints();
        }

        public virtual Signatures.Signature Signature
        {
            get { return this.srcStream.Signature; }
        }

        public virtual void SetSignature(Signatures.Signature sig)
        {
            srcStream.SetSignature(sig);
        }

        /// <summary>
        /// Asynchronous close; the wrapped stream reports completion through the given callback.
        /// </summary>
        public virtual void Close(Action<IoStatus> onCloseStreamComplete)
        {
            this.srcStream.Close(onCloseStreamComplete);
        }

        public override string ToString()
        {
            return path;
        }

        #region Nested Types

        /// <summary>
        /// Turns a completion from the inner stream into a call to the caller's handler, with the
        /// decorator as source.
        /// </summary>
        private class IoItemCompleteHandler
        {
            private readonly FileIoEventHandler handler;
            private readonly IFileStream source;

            public IoItemCompleteHandler(FileIoEventHandler handler,IFileStream source)
            {
                this.handler = handler;
                this.source = source;
            }

            /// <summary>
            /// underlyingSource is ignored; status, buffer, byte count and cookie are passed on as
            /// received.
            /// </summary>
            public void OnComplete(IFileStream underlyingSource, IoStatus status,byte[]buffer, int byteCount,object cookie)
            {
                handler(source,status,buffer,byteCount,cookie);
            }
        }

        #endregion
    }
}
