/*
 * Writes the entries named in pathList into a zip archive whose bytes land in a MemoryPipeStream,
 * from which ZipFileStream reads. StartWork begins a chain: PutFile adds one entry, and for a file
 * PutMore is the read callback that writes each chunk and issues the next read. After a zero-byte
 * read, PutNextFile closes the source, advances index and calls PutFile again, while a directory
 * adds only its entry and moves on. The chain ends in StopWork after the last path, on an
 * exception, or once NotifyFinishRead has set readClosed; StopWork disposes the open file and the
 * zip stream and then flushes the pipe.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Ionic.Zip;
using Ralsalia.Common;
using Ralsalia.Common.DataStructures;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Ralsalia.Server.Common;

namespace Ralsalia.Management.Explorer.CvdExplorer
{
    internal class ZipFileWorker
    {
        /// <summary>
        /// Each file is read in chunks of this size. A fresh buffer is allocated per file and
        /// reused for all of that file's reads.
        /// </summary>
        private const int BufferSize = 64 * 1024; // 64KB

        private static readonly ILogger logger = LogFactory.GetLogger(typeof(ZipFileWorker));

        private readonly ICvdExplorer cvdExplorer;
        private readonly CvdAccessInfo cvdAccessInfo;
        private readonly ImageVersion version;
        private readonly System.Collections.Generic.IList<string> pathList;
        private readonly string parentPath;

        private readonly MemoryPipeStream pipeStream;
        private ZipOutputStream output;
        private bool started;
        private bool stopped;
        /// <summary>
        /// Position in pathList of the entry being written; only PutNextFile advances it.
        /// </summary>
        private int index;
        /// <summary>
        /// Source of the file currently being zipped, null between files. StopWork disposes it if
        /// the chain ends partway through a file.
        /// </summary>
        private IFileStream curStream;
        private bool readClosed;

        public ZipFileWorker(ICvdExplorer cvdExplorer,
                             CvdAccessInfo cvdAccessInfo,
                             ImageVersion version,
                             System.Collections.Generic.IList<string> pathList,
                             string parentPath)        
        {
            this.cvdExplorer = cvdExplorer;
            this.cvdAccessInfo = cvdAccessInfo;
            this.version = version;
            this.pathList = pathList;
            this.parentPath = parentPath;
            this.stopped = false;

            this.pipeStream = new MemoryPipeStream();            
            this.pipeStream.BlockLastReadBuffer = true;
            this.pipeStream.MaxBufferLength = 128 * 1024;
            // The second argument keeps the pipe open when the zip stream is disposed, so
            // disposing it in StopWork writes the archive's closing data without closing the
            // reader's stream. Zip64 is always on, and UTF-8 names are used only when an entry
            // name needs them.
            this.output = new ZipOutputStream(new WriteOnlyStreamWrapper(this.pipeStream), true);
            this.output.EnableZip64 = Zip64Option.Always;
            this.output.AlternateEncoding = Encoding.UTF8;
            this.output.AlternateEncodingUsage = ZipOption.AsNecessary;
        }
        
        public MemoryPipeStream Pipe
        {
            get
            {
                return this.pipeStream;
            }
        }

        public bool Started
        {
            get
            {
                return this.started;
            }
        }

        public bool Stopped
        {
            get
            {
                return this.stopped;
            }
        }

        public void NotifyFinishRead()
        {
            this.readClosed = true;
        }

        public void StartWork()
        {
            if (this.started)
            {
                return;
            }

            this.started = true;
            this.PutFile();
        }

        /// <summary>
        /// A non-null exception is tagged and logged even if the worker never started. Cleanup runs
        /// only for a started worker that has not already stopped, so repeated calls do nothing
        /// more. Non-fatal errors during cleanup are logged and swallowed so the finally block
        /// still runs, and a fatal exception passed in is rethrown at the end.
        /// </summary>
        public void StopWork(Exception e)
        {
            if (e != null && !this.stopped)
            {
                this.AddCvdIdToException(e);
                logger.Warn("The zip worker was stopped before completion due to exception: ", e);
            }

            if ((!this.started) || (this.stopped))
            {
                return;
            }

            this.stopped = true;
            logger.TraceFormat("Stopping and cleaning up (CVD: {0})", this.cvdAccessInfo.Cvd.PvdId);
            try
            {
                try
                {
                    // We will also arrive here after finishing actual work in case the client stopped listening to us in the middle.
                    if (this.curStream != null)
                    {
                        this.curStream.Dispose();
                        this.curStream = null;
                    }
                }
                catch (Exception ex)
                {
                    this.AddCvdIdToException(ex);
                    string path = (this.curStream == null) ? "unknown" : this.curStream.Path;
                    logger.Error(string.Format("Failed to stop zip work because exception is caught when closing file {0}.", path), ex);
                    if (ExceptionUtils.IsExceptionFatal(ex))
                    {
                        throw;
                    }
                }

                try
                {
                    if (this.output != null)
                    {
                        this.output.Dispose();
                        this.output = null;
                    }
                }
                catch (Exception ex)
                {
                    this.AddCvdIdToException(ex);
                    logger.Error("Failed to stop zip work because exception is caught when closing zip stream", ex);
                    if (ExceptionUtils.IsExceptionFatal(ex))
                    {
                        throw;
                    }
                }
            }
            finally
            {
                // This runs even if cleanup threw. It clears the BlockLastReadBuffer flag set in
                // the constructor and flushes the pipe, after the zip stream has had its chance to
                // write its closing data.
                this.pipeStream.BlockLastReadBuffer = false;
                this.pipeStream.Flush();
            }

            if ((e != null) && ExceptionUtils.IsExceptionFatal(e))
            {
                throw e;
            }
        }

        // Recursively put everything
        private void PutFile()
        {
            // Running past the last path is the normal end of the chain, and StopWork(null) then
            // closes the zip stream. The started check covers a call made before StartWork.
            if (!this.started || (this.index >= this.pathList.Count))
            {
                logger.Trace("Finished iterating over items for zip");

                // Finish the work
                this.StopWork(null);
                return;
            }

            if (this.stopped)
            {
                return;
            }

            string path = this.pathList[this.index];
            // Strips parentPath and the separator after it to make the entry name. Example:
            // parentPath "docs" and path "docs\a\b.txt" give "a\b.txt"; with an empty parentPath
            // the path is used whole.
            string effectivePath = this.parentPath.Length > 0 ? path.Substring(this.parentPath.Length + 1) : path.Substring(this.parentPath.Length);
            try
            {
                logger.TraceFormat("Start to zip ({0}, {1}, {2})", this.cvdAccessInfo.Cvd.PvdId, this.version, path);
                EntryType entryType = this.cvdExplorer.GetEntryType(this.cvdAccessInfo, this.version, path);

                if (entryType == EntryType.Directory)
                {
                    // A directory becomes an entry whose name ends in a backslash, and the chain
                    // moves straight on to the next path.
                    this.output.PutNextEntry(effectivePath + "\\");
                    this.PutNextFile();
                }
                else
                {
                    this.output.PutNextEntry(effectivePath);

                    this.curStream = this.cvdExplorer.OpenFileStream(this.cvdAccessInfo, this.version, path);

                    var buffer = new byte[BufferSize];
                    // The read completes into PutMore, which carries the chain on for this file.
                    FileStreamHelper.BeginRead(this.curStream, buffer, this.PutMore, null);
                }
            }
            catch (Exception e)
            {
                this.StopWork(e);
            }
        }

        private void PutMore(IFileStream source, IoStatus status, byte[] buffer, int byteCount, object cookie)
        {
            try
            {
                if (byteCount > 0)
                {
                    // If the reader has closed, the chunk is not written and StopWork ends the
                    // chain instead of issuing another read. The second check also catches a close
                    // that happens during the write.
                    if (this.IsPipeOpen())
                    {
                        this.output.Write(buffer, 0, byteCount);
                    }

                    if (!this.IsPipeOpen())
                    {
                        // The client stopped reading prematurely - it stopped looking for data.
                        this.StopWork(null);
                        return;
                    }

                    FileStreamHelper.BeginRead(this.curStream, buffer, this.PutMore, null);
                }
                else
                {
                    this.PutNextFile();
                }
            }
            catch (Exception e)
            {
                this.StopWork(e);
            }
        }
                
        private bool IsPipeOpen()
        {
            return !this.readClosed;
        }

        private void PutNextFile()
        {
            try
            {
                // The source is closed before index advances, so at most one file stream is open
                // at a time.
                if (this.curStream != null)
                {
                    this.curStream.Close();
                    this.curStream = null;
                }
                this.index++;
                this.PutFile();
            }
            catch (Exception e)
            {
                this.StopWork(e);
            }
        }

        private void AddCvdIdToException(Exception e)
        {
            // Exception.Data.Add throws on a duplicate key, so an exception that is already tagged
            // keeps its existing CvdId entry.
            if (!e.Data.Contains("CvdId"))
            {
                e.Data.Add("CvdId", this.cvdAccessInfo.Cvd.PvdId);
            }
        }
    }
}
