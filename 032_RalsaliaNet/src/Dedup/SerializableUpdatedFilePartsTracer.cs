/*
 * Saves the tracer's per-signature file states to a seekable stream so that an interrupted
 * transfer can later be resumed. The layout is a four-byte header (id word, version word), a
 * four-byte record count, then records made of signature bytes followed by one FileState byte.
 * Records for finished files are added as they are disposed. A failed Stop adds every state still
 * in memory and only then writes the count and header. A periodic backup writes a complete copy
 * with its own header and count to a separate file, and Deserialize reads this layout back into a
 * lookup of the signatures that already have data.
 */
namespace Ralsalia.Net.Dedup
{
    using System;
    using Ralsalia.Common;
    using Ralsalia.Common.ConfigEnvironments;
    using Ralsalia.Common.Exceptions;
    using Ralsalia.Common.FileSystem;
    using Ralsalia.Common.Logger;
    using Ralsalia.Common.Signatures;
    using Ralsalia.Common.Stat;
    using Ralsalia.Net.DataTransfer;
    using System.IO;
    using System.Collections.Generic;

    public class SerializableUpdatedFilePartsTracer : UpdatedFilePartsTracer
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof (SerializableFilePartsTracer));

        private const ushort HeaderId = 0x4446;
        private const ushort Ver = 0x0100;

        /// <summary>
        /// Also the offset of the record count, which follows the header; records start at
        /// HeaderLen + sizeof(int), that is byte 8.
        /// </summary>
        private const ushort HeaderLen = 4; /* 2 * sizeof(ushort) */

        private const int IdOffset = 0;
        private const int VerOffset = 2;

		/// <summary>
		/// Seconds between backups, passed as the default for the serverDedupStateAutoBackup
		/// setting.
		/// </summary>
		private const long AutoBackupPeriodSec = 1800;

        private readonly IFileSystem backupFileSystem;

        private readonly string backupName;

        /// <summary>
        /// Null when no worker stream was given or after it has been disposed, on a write failure
        /// or at Stop; each write path checks for null, so saving then simply stops.
        /// </summary>
        private IFileStream stream;
        /// <summary>
        /// Number of records already added through disposal; it is added to the in-memory count to
        /// form the record count.
        /// </summary>
        private int serializedElements;
		/// <summary>
		/// Start of the current backup period; it is reset after each backup attempt, including one
		/// that logged an error.
		/// </summary>
		private DateTime lastBackupTime;

        public SerializableUpdatedFilePartsTracer(IFileStream workerStream, IFileSystem backupFileSystem,
                                                  string backupName)
        {
            this.backupFileSystem = backupFileSystem;
            this.backupName = backupName;

            // Places the stream just past the header and count, so the first record lands at byte
            // 8; the count and header are filled in later.
            stream = TryCreateBufferedStreamWriterAndSeekToPosition(workerStream);
			lastBackupTime = DateTime.UtcNow;
        }

        /// <summary>
        /// Writes out the remaining state before the base class compares started and completed
        /// files; both run under the same lock, so no report can slip in between.
        /// </summary>
        public override bool Stop(bool isSuccess)
        {
            lock (Sync)
            {
                SafeEndSerialize(isSuccess);
                return base.Stop(isSuccess);
            }
        }

        protected override void SyncInternalStructures()
        {
			// Called by the base class under its lock after each arrival or validation. For
			// example, with the default of 1800, a call 1801 seconds after the last backup
			// triggers one, and a call at 1799 does not.
			var autoBackupPeriod = ConfigEnvironment.GetConfigNumericLong("serverDedupStateAutoBackup", AutoBackupPeriodSec);
			var maxSeconds = (DateTime.UtcNow - lastBackupTime).TotalSeconds;
			if (maxSeconds > autoBackupPeriod)
			{
				DumpBackup();
				// Updated even when DumpBackup caught an error or returned early, so a failing
				// backup is retried only after another full period.
				lastBackupTime = DateTime.UtcNow;
			}
        }

        #region Serializing

        /// <summary>
        /// The base DisposeResource removes the entry and returns it only when all parts have
        /// arrived; unknown or incomplete signatures yield null and nothing is written. Skipped
        /// files leave memory but get no record in the stream.
        /// </summary>
        public override void DisposeResource(Signature signature, bool wasFileSkipped)
        {            
            lock (Sync)
            {
                var state = DisposeResource(signature);
                if (stream != null && !wasFileSkipped)
                {
                    SerializeDisposedFileState(signature, state);
                }
            }
        }

        private void SerializeDisposedFileState(Signature signature, FileState fileState)
        {
            if (fileState != null)
            {
				try
				{
					SerializeFileState(stream, signature, fileState);

					serializedElements++;
				}
				catch (Exception)
				{
					// On any write failure the stream is closed and nulled, so later disposals,
					// backups and Stop write nothing further.
					DisposeStream();
				}
            }            
        }

        private void SafeEndSerialize(bool isSuccess)
        {
            if (stream != null)
            {
                try
                {
                    // A failed run writes the full state so it can be resumed; a successful run
                    // only closes the stream, without writing the remaining states, the count or
                    // the header.
                    if (!isSuccess)
                    {
                        EndSerialize();
                    }
                    else
                    {
                        DisposeStream();
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions that ExceptionUtils judges fatal propagate; others are only
                    // logged, so a failure to save state does not fail Stop.
                    if (ExceptionUtils.IsExceptionFatal(ex))
                    {
                        throw;
                    }

// this exception is non-fatal to transfer.
logger.Warn("Failed to serialize state", ex);
                }
            }
        }

        private void DisposeStream()
        {
logger.TraceFormat("Disposing file-parts-tracer state file with name '{0}'", stream.Path);

            stream.Dispose();
            stream = null;
        }

        private void EndSerialize()
        {
logger.TraceFormat("Serializing SerializableFilePartsTracer state to '{0}'", stream.Path);

            try
            {
                // fileStates holds every entry not yet disposed, including ones whose data never
                // arrived; their flag byte records that, and Deserialize drops them.
                foreach (var keyValuePair in fileStates)
                {
                    SerializeFileState(stream, keyValuePair.Key, keyValuePair.Value);

                    serializedElements++;
                }

                // The count and header go in only after all records, the count first at offset 4
                // and then the header at 0. Example: 5 records disposed earlier plus 2 still in
                // memory give a count of 7.
                stream.Seek(HeaderLen);

                WriteInt(stream, serializedElements);

                WriteValidHeader(stream);
            }
            finally
            {
                // Runs even if a write throws, so the stream is always closed and nulled;
                // SafeEndSerialize then logs the exception.
                DisposeStream();
            }
        }
        #endregion Serializing

        #region Deserializing

        /// <summary>
        /// Takes ownership of the stream and disposes it on every path after the null check. Throws
        /// SerializationException for a null stream, a wrong header or trailing bytes, and
        /// ApplicationException when a count or record is cut short.
        /// </summary>
        public static IResumeState Deserialize(IFileStream stream)
        {
            if (stream == null)
            {
                throw new System.Runtime.Serialization.SerializationException("Failed to deserialize state - stream is null");
            }

            logger.TraceFormat("Deserializing SerializableFilePartsTracer state from '{0}'", stream.Path);

            IFileStream allocatedStream = stream;

            try
            {
                stream.Seek(IdOffset);

                var headerReadBuffer = new byte[HeaderLen];
                allocatedStream.Read(headerReadBuffer, 0, headerReadBuffer.Length);
                ValidateHeader(headerReadBuffer);

                int numberOfStates = ReadInt(allocatedStream);

                var resumeState = new ResumeState(numberOfStates);

                // Each record is 16 signature bytes plus FileState.SerializedSize (1) byte, so a
                // file with 3 records is 8 + 3 * 17 = 59 bytes long.
                for (int i = 0; i < numberOfStates; i++)
                {
                    byte[] signatureBuffer = new byte[16];
                    ReadBuffer(allocatedStream, signatureBuffer); 

                    byte[] infoBuffer = new byte[FileState.SerializedSize];				
					ReadBuffer(allocatedStream, infoBuffer);			

                    FileState info = FileState.FromByteArray(infoBuffer);
                    // Only states whose data had arrived are reported; records for files still
                    // missing data are read but dropped.
                    if (info.HaveData)
                    {
                        resumeState.ReportFileDataExists(new Signature(signatureBuffer), info.IsDataValidated);
                    }
                }

                // Bytes left after the counted records mean the count and body disagree, and the
                // whole state is rejected.
                bool hasMore = allocatedStream.Position != allocatedStream.Length;
                if (hasMore)
                {
                    throw new System.Runtime.Serialization.SerializationException(
                        string.Format("Failed to deserialize state from '{0}'", stream.Path));
                }

                return resumeState;
            }
            finally
            {
                if (allocatedStream != null)
                {
                    allocatedStream.Dispose();
                }
            }
        }

        private static byte[] GetHeader()
        {
            var value = new byte[HeaderLen];
            
            DataUtils.WriteWord(HeaderId, value, IdOffset);
            DataUtils.WriteWord(Ver, value, VerOffset);

            return value;
        }

        private static void ValidateHeader(byte[] header)
        {
            if (header.Length != HeaderLen)
            {
                throw new System.Runtime.Serialization.SerializationException(
                    string.Format("Header length is {0}, but expected to be {1}", header.Length, HeaderLen));

            }

            var headerId = DataUtils.ReadWord(header, IdOffset);
            if (headerId != HeaderId)
            {
                throw new System.Runtime.Serialization.SerializationException(
                    string.Format("Header-id is {0}, but expected to be {1}", headerId, HeaderId));

            }

            var headerVersion = DataUtils.ReadWord(header, VerOffset);
            if (headerVersion != Ver)
            {
                throw new System.Runtime.Serialization.SerializationException(
                    string.Format("Header-version is {0}, but expected to be {1}", headerVersion, Ver));
            }
        }

        private static void WriteValidHeader(IFileStream stream)
        {
            // Flushes pending writes before seeking back to overwrite the first four bytes;
            // afterwards the position is offset 4, which DumpBackup relies on to write the count
            // right after.
            stream.Flush();

            stream.Seek(IdOffset);

            FileStreamHelper.Write(stream, GetHeader());
        }

        private static void WriteInt(IFileStream writer, int value)
        {
            var buffer = new byte[sizeof(int)];
            DataUtils.WriteDword(value, buffer, 0);

            FileStreamHelper.Write(writer, buffer);
        }

        private static int ReadInt(IFileStream reader)
        {
            var buffer = new byte[sizeof(int)];
            int read;

            // A short read, such as from a truncated file, is treated as an error, not retried.
            if ((read = reader.Read(buffer, 0, buffer.Length)) != buffer.Length)
            {
                throw new ApplicationException(
                            string.Format("Failed to read value of size {0}, read only {1} bytes",
                            sizeof(int), read));
            }

            return DataUtils.ReadDword(buffer, 0);
        }

        private static void ReadBuffer(IFileStream reader, byte[] buffer)
        {
            int read;

            if ((read = reader.Read(buffer, 0, buffer.Length)) != buffer.Length)
            {
                throw new ApplicationException(
                            string.Format("Failed to read value of size {0}, read only {1} bytes",
                            buffer.Length, read));
            }
        }
        #endregion

        /// <summary>
        /// One record is the signature's bytes followed at once by the single FileState byte, with
        /// no length prefix; Deserialize reads the signature part as exactly 16 bytes.
        /// </summary>
        private static void SerializeFileState(IFileStream stream, Signature signature, FileState fileState)
        {
            FileStreamHelper.Write(stream, signature.Bytes);

            byte[] valueBuffer = fileState.ToByteArray();
            FileStreamHelper.Write(stream, valueBuffer);
        }

        /// <summary>
        /// Result of Deserialize, looked up by signature only; lookup by path throws
        /// NotSupportedException.
        /// </summary>
        private class ResumeState : IResumeState
        {
            private readonly IDictionary<Signature, ResumeStateInfo> fileStates ;

            public ResumeState(int capacity)
            {
                fileStates = new Dictionary<Signature, ResumeStateInfo>(capacity);
            }

            public ResumeStateInfo GetState(string path)
            {
                throw new NotSupportedException();
            }

            public ResumeStateInfo GetState(Signature signature)
            {
                ResumeStateInfo resumeStateInfo;
                if (!GetState(signature, out resumeStateInfo))
                {
                    // Unknown signatures report ResumeStateInfo.None instead of failing.
                    return ResumeStateInfo.None;
                }

                return resumeStateInfo;
            }

            public void ReportFileDataExists(Signature signature, bool validated)
            {
                var state = ResumeStateInfo.None;
                ResumeStateUtils.MarkHasData(ref state);
                ResumeStateUtils.MarkDataValidated(ref state, validated);

                ResumeStateInfo oldState;
                // A repeated signature ORs its flags into the existing entry, so has-data and
                // validated stay set once any record sets them.
                if (!fileStates.TryGetValue(signature, out oldState))
                {
                    fileStates.Add(signature, state);
                }
                else
                {
                    fileStates[signature] = (ResumeStateInfo) ((byte) fileStates[signature] | (byte) ((byte) oldState | (byte) (state)));
                }
            }

            private bool GetState(Signature signature, out ResumeStateInfo resumeStateInfo)
            {
                if (!fileStates.TryGetValue(signature, out resumeStateInfo))
                {
                    return false;
                }

                return true;
            }
        }
        #region Backup


        /// <summary>
        /// A null worker stream makes the tracer run without saving anything.
        /// </summary>
        private static IFileStream TryCreateBufferedStreamWriterAndSeekToPosition(IFileStream stream)
        {
            if (stream != null)
            {
                stream.Seek(HeaderLen + sizeof(int));

                return stream;
            }

            return null;
        }

        /// <summary>
        /// Writes a standalone copy of the state to backupName, overwriting any earlier backup: the
        /// worker stream's bytes from offset 0, then every in-memory state, then the header and
        /// count.
        /// </summary>
        private void DumpBackup()
        {
            if (stream == null)
            {
                return;
            }

            long pos = stream.Position;
            // Counted before writing; for example, 10 added records and 4 in memory give 14,
            // matching the records that end up in the backup.
            int nelems = serializedElements + fileStates.Count;

            try
            {
                // Copies from the start, including the header and count area as it is now; those
                // eight bytes are overwritten at the end.
                stream.Seek(0);

                IFileStream os = backupFileSystem.CreateFile(
                    new FileProperties {path = backupName, type = FileType.PlainData}, FileStreamFlags.Overwrite);
                try
                {
                    // GetStored data
                    var buffer = new byte[65536];
                    int rc;
                    while ((rc = stream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        os.Write(buffer, 0, rc);
                    }

                    // Create memory info
                    foreach (var fileState in fileStates)
                    {
                        SerializeFileState(os, fileState.Key, fileState.Value);
                    }

                    // The header comes first because WriteValidHeader leaves the position at
                    // offset 4, so the count lands right after it.
                    WriteValidHeader(os);
                    WriteInt(os, nelems);
                }
                finally
                {
                    if (os != null)
                    {
                        os.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {// This exception should be transfer dismissable.
                // Errors are logged, not thrown, so a failing backup does not stop the transfer.
                logger.WarnFormat("Unable to back up serialized resume state: {0}", ex.Message);
                logger.Trace(ex.Message, ex);
            }

            // Sits outside the try so it also runs after a failed backup, restoring the append
            // position that the copy loop moved to the end.
            stream.Seek(pos);
        }
        #endregion Backup
    }
}
