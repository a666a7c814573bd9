/*
 * Turns an IChunkInfoEncoder into a read-only transfer stream. Each encoded unit is a header,
 * followed by its data when the encoder reports some. Units are appended to workBuffer until it
 * holds at least the caller's buffer size or the encoder runs out; then up to that many bytes are
 * copied out and the rest kept for the next read. Encoder steps may finish at once or later
 * through callbacks. BeginRead runs the loop while steps complete at once, and DataReadCompletion
 * continues the same loop after a pending step.
 */
using System;
using System.IO;
using Ralsalia.Common;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.DataStructures;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Net.ChunkStore;

namespace Ralsalia.Net.DataTransfer.TransferStreams
{
    public abstract class AbstractChunkEncodingStream : ITransferStream
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(AbstractChunkEncodingStream));

        private readonly TransferStreamInfo info;
        private readonly IChunkInfoEncoder encoder;

        /// <summary>
        /// Encoded bytes not yet handed to a reader. It can grow past the caller's buffer size,
        /// because whole units are appended.
        /// </summary>
        private readonly MemoryStream workBuffer;

        /// <summary>
        /// Only reading is supported: hints, writing, metadata and signature validation all throw
        /// NotSupportedException.
        /// </summary>
        public FileStreamFlags GetHints()
        {
            throw new NotSupportedException();
        }

        public TransferStreamInfo Info
        {
            get { return info; }
        }

        protected AbstractChunkEncodingStream(IChunkInfoEncoder encoder, TransferStreamInfo info)
        {
            this.encoder = encoder;
            this.info = info;
            var ioBlockSize = ConfigEnvironment.GetConfigNumericInt("ioBlockSize", 65536);
            workBuffer = new MemoryStream(ioBlockSize);
        }

        public void BeginRead(byte[] buffer, TransferStreamReadCallback onReadComplete)
        {
            // Leftover bytes from earlier reads already exceed the buffer, so they are delivered
            // without asking the encoder. Example: 150 bytes held and a 100-byte buffer deliver
            // 100 and keep 50.
            if (workBuffer.Length > buffer.Length)
            {
                logger.TraceFormat("Work buffer is already full, no need to read more - work buffer: {0}, supplied buffer: {1}", 
                    workBuffer.Length, buffer.Length);
                FlushAndNotify(buffer, onReadComplete, false);
                return;
            }

            byte[] data;
            var dataRead = new DataReadCompletion(encoder, onReadComplete, buffer, workBuffer, FlushAndNotify);
            // Runs at least once, so a work buffer exactly the caller's size still pulls one more
            // unit. A null unit means the encoder is exhausted and ends the loop.
            do
            {
                var status = GetNextEncodedBlock(encoder, dataRead.OnComplete, out data);
                if (status != AsyncStatus.Completed)
                {
                    // will be notified by callback
                    return;
                }

                if (data != null)
                {
                    workBuffer.Write(data, 0, data.Length);
                }
            } while (workBuffer.Length < buffer.Length && data != null);

            FlushAndNotify(buffer, onReadComplete, data == null);
        }

        public void BeginWrite(byte[] buffer, TransferStreamWriteCallback onWriteComplete)
        {
            throw new NotSupportedException();
        }

        public void SetMetadata(MetaData metaData)
        {
            throw new NotSupportedException();
        }

        public virtual void Close(bool closeOnError)
        {
        }

        public virtual void Close(bool closeOnError, Action<IoStatus> onCloseComplete)
        {
            Close(closeOnError);
            onCloseComplete(IoStatus.Success)        ;
        }

        public void ValidateSignature()
        {
            throw new NotSupportedException();
        }

        private void FlushAndNotify(byte[] buffer, TransferStreamReadCallback onReadComplete, bool isLast)
        {
            // Copies at most buffer.Length bytes and reports end of file only when the input is
            // finished and nothing is left over. The callback is queued through
            // ThreadUtils.QueueWorkItem instead of running on this thread. Fatal exceptions are
            // rethrown; others are logged and not rethrown.
            try
            {
                var bytesToCopy = (int)Math.Min(workBuffer.Length, buffer.Length);
                Array.Copy(workBuffer.GetBuffer(), 0, buffer, 0, bytesToCopy);
                ResetStream(bytesToCopy);

                var eof = isLast && workBuffer.Length == 0;
                ThreadUtils.QueueWorkItem(() => onReadComplete(IoStatus.Success, bytesToCopy, eof));
            }
            catch (Exception e)
            {
                logger.Error("FlushAndNotify failed", e);
                if (ExceptionUtils.IsExceptionFatal(e))
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Moves the bytes after offsetToCut to the front. With 150 bytes and a cut of 100, the
        /// last 50 are copied out, the stream is emptied, and the 50 are written back from position
        /// 0. A cut at the very end just empties the stream.
        /// </summary>
        private void ResetStream(int offsetToCut)
        {
            var copyBytes = (int)workBuffer.Length - offsetToCut;
            if (copyBytes == 0)
            {
                workBuffer.SetLength(0);
                return;
            }

            var toCopy = ArrayAllocator<byte>.Allocate(copyBytes);
            Array.Copy(workBuffer.GetBuffer(), offsetToCut, toCopy, 0, toCopy.Length);

            workBuffer.SetLength(0);
            workBuffer.Seek(0, SeekOrigin.Begin);
            workBuffer.Write(toCopy, 0, toCopy.Length);
        }

        /// <summary>
        /// Returns Completed with the header alone when it carries no data; a null header ends the
        /// callers' reading loops. When the header needs data, or the encoder has no header ready,
        /// the result is not Completed and the unit reaches callback later through
        /// ChunkInfoCompletion.
        /// </summary>
        private static AsyncStatus GetNextEncodedBlock(
            IChunkInfoEncoder encoder, AsyncDataExtract callback, out byte[] buffer)
        {
            buffer = null;

            byte[] header;
            bool hasData;
            var chunkCompletion = new ChunkInfoCompletion(encoder, callback);
            var status = encoder.GetNextEncodedHeader(chunkCompletion.OnComplete, out header, out hasData);
            if (status != AsyncStatus.Completed)
            {
                return status;
            }

            if (!hasData)
            {
                buffer = header;
                return AsyncStatus.Completed;
            }

            // Data always goes through the callback path, so Pending is returned whether or not
            // that callback has already run.
            chunkCompletion.OnComplete(header, true);
            return AsyncStatus.Pending;
        }

        private class DataReadCompletion
        {
            private readonly IChunkInfoEncoder encoder;
            private readonly TransferStreamReadCallback callback;
            private readonly byte[] buffer;
            private readonly MemoryStream workBuffer;
            private readonly Action<byte[], TransferStreamReadCallback, bool> flushAction;

            public DataReadCompletion(IChunkInfoEncoder encoder, TransferStreamReadCallback callback, byte[] buffer, 
                MemoryStream workBuffer, Action<byte[], TransferStreamReadCallback, bool> flushAction)
            {
                this.callback = callback;
                this.buffer = buffer;
                this.workBuffer = workBuffer;
                this.flushAction = flushAction;
                this.encoder = encoder;
            }

            /// <summary>
            /// Continues a read after an asynchronous step. A failure is reported at once with zero
            /// bytes and the end flag set, and a null unit flushes as the last read. Otherwise the
            /// unit is stored and BeginRead's loop repeats, with a fresh completion for the next
            /// pending step.
            /// </summary>
            public void OnComplete(IoStatus status, byte[] data)
            {
                if (!status.IsSuccess)
                {
                    callback(status, 0, true);
                    return;
                }

                var ioData = data;
                if (ioData == null)
                {
                    flushAction(buffer, callback, true);
                    return;
                }

                workBuffer.Write(ioData, 0, ioData.Length);
                var dataRead = new DataReadCompletion(encoder, callback, buffer, workBuffer, flushAction);

                while (workBuffer.Length < buffer.Length && ioData != null)
                {
                    var asyncStatus = GetNextEncodedBlock(encoder, dataRead.OnComplete, out ioData);
                    if (asyncStatus != AsyncStatus.Completed)
                    {
                        // will be notified by callback
                        return;
                    }

                    if (ioData != null)
                    {
                        workBuffer.Write(ioData, 0, ioData.Length);
                    }
                }

                flushAction(buffer, callback, ioData == null);
            }
        }

        private class ChunkInfoCompletion
        {
            private readonly IChunkInfoEncoder encoder;
            private readonly AsyncDataExtract callback;

            public ChunkInfoCompletion(IChunkInfoEncoder encoder, AsyncDataExtract callback)
            {
                this.callback = callback;
                this.encoder = encoder;
            }

            public void OnComplete(byte[] header, bool hasData)
            {
                if (!hasData)
                {
                    callback(IoStatus.Success, header);
                    return;
                }

                encoder.GetNextEncodedData((status, data) => OnDataAvailable(status, header, data));
            }

            /// <summary>
            /// Joins header and data into one unit, header first. A failure or null data passes
            /// null, which DataReadCompletion treats as an error or as end of input, depending on
            /// status.
            /// </summary>
            private void OnDataAvailable(IoStatus status, byte[] header, byte[] data)
            {
                byte[] done = null;
                if (status.IsSuccess && data != null)
                {
                    var tmp = new MemoryBasedStream();

                    FileStreamHelper.Write(tmp, header);
                    FileStreamHelper.Write(tmp, data);
                    done = tmp.ToByteArray();
                }

                callback(status, done);
            }
        }
    }
}
