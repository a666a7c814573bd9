/*
 * Exposes a read-only, non-seekable Stream whose bytes are a zip archive that a ZipFileWorker
 * produces into a MemoryPipeStream. Nothing is zipped until the first Read starts the worker, and
 * reads then drain the pipe. Disposing tells both the worker and the pipe that reading has ended,
 * and the worker checks this between chunks so it can stop early.
 */
using System;
using System.IO;
using Ralsalia.Common.DataStructures;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common;
using Ralsalia.Common;

namespace Ralsalia.Management.Explorer.CvdExplorer
{
    public class ZipFileStream : Stream
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(ZipFileStream));

        private readonly ZipFileWorker worker;
        private readonly MemoryPipeStream innerStream;
        private readonly PvdId cvdId;

        public ZipFileStream(ICvdExplorer cvdExplorer,
                             CvdAccessInfo cvdAccessInfo,
                             ImageVersion version,
                             System.Collections.Generic.IList<string> pathList,
                             string parentPath)
        {
            this.worker = new ZipFileWorker(cvdExplorer, cvdAccessInfo, version, pathList, parentPath);
            this.innerStream = this.worker.Pipe;
            this.cvdId = cvdAccessInfo.Cvd.PvdId;
        }

        /// <summary>
        /// Keeps reading until count bytes are collected or a read returns zero. Example: with
        /// count 100, pipe reads of 40 then 60 return 100; reads of 40 then 0 return 40 and log
        /// completion.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            // The worker starts lazily on the first read. StartWork also ignores repeated calls,
            // so this check only avoids the call.
            if (!this.worker.Started)
            {
                this.worker.StartWork();
            }

            int res = this.innerStream.Read(buffer, offset, count);
            int readAmount = res;

            // In case of insufficient data - make sure the read is as full as possible and not only once.
            while (readAmount > 0 && (res < count))
            {
                readAmount = this.innerStream.Read(buffer, offset + res, count - res);
                res += readAmount;
            }

            if (readAmount == 0)
            {
                logger.TraceFormat("ZipFileStream for CVD {0} completed.", this.cvdId);
            }

            logger.TraceFormat("ZipFileStream read {0} bytes out of {1} for CVD {2}", res, count, this.cvdId);
            return res;
        }

        public override void Flush()
        {            
        }

        public override bool CanRead
        {
            get
            {
                return true;
            }
        }

        public override bool CanSeek
        {
            get
            {
                return false;
            }
        }

        public override bool CanWrite
        {
            get
            {
                return false;
            }
        }

        public override long Length
        {
            get
            {
                // Length and Position are forwarded to the pipe rather than tracked here.
                return this.innerStream.Length;
            }
        }

        public override long Position
        {
            get
            {
                return this.innerStream.Position;
            }
            set
            {
                throw new InvalidOperationException("Setting position is not allowed for ZipFileStream");
            }
        }

        public override void SetLength(long length)
        {
            throw new InvalidOperationException("Setting length is not allowed for ZipFileStream");
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new InvalidOperationException("Seek is not allowed for ZipFileStream");
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            throw new InvalidOperationException("Write is not allowed for ZipFileStream");
        }        
        
        /// <summary>
        /// The worker's read-closed flag is set before the pipe is notified, so PutMore sees that
        /// the reader has gone and calls StopWork instead of writing more chunks.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            logger.TraceFormat("Closing stream for CVD {0}", this.cvdId);
            try
            {
                this.worker.NotifyFinishRead();
                this.innerStream.NotifyOfReadEnd();
            }
            finally
            {
                base.Dispose(disposing); 
            }
        }
    }
}
