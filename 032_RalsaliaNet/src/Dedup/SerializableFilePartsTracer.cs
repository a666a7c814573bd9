/*
 * Records a resume state for each disposed file into a binary worker stream, and reads such a
 * stream back into a lookup keyed by path signature. The layout is a 4-byte header (an id word,
 * then a version word), a 4-byte record count, and then records made of a 16-byte signature
 * followed by FileState.SerializedSize bytes. The constructor places the worker stream past those
 * first 8 bytes, and DisposeResource appends one record for each file that was not skipped. The
 * header and count are written only by EndSerialize, or into the copy that DumpBackup makes. Stop
 * and DisposeResource run under the inherited Sync lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using ConfigEnvironment = Ralsalia.Common.ConfigEnvironments.ConfigEnvironment;
using LogFactory = Ralsalia.Common.Logger.LogFactory;
using IFileSystem = Ralsalia.Common.FileSystem.IFileSystem;
using IFileStream = Ralsalia.Common.FileSystem.IFileStream;
using FileProperties = Ralsalia.Common.FileSystem.FileProperties;
using FileType = Ralsalia.Common.FileSystem.FileType;
using FileStreamFlags = Ralsalia.Common.FileSystem.FileStreamFlags;
using FileStreamHelper = Ralsalia.Common.FileSystem.FileStreamHelper;
using DataUtils = Ralsalia.Common.DataUtils;
using ExceptionUtils = Ralsalia.Common.Exceptions.ExceptionUtils;
using ILogger = Ralsalia.Common.Logger.ILogger;
using Signature = Ralsalia.Common.Signatures.Signature;

namespace Ralsalia.Net.Dedup
{
	public class SerializableFilePartsTracer : FilePartsTracer
	{
		/// <summary>
		/// Holds deserialized states keyed by path signature and answers lookups by path, hashing
		/// the path with PathToSignature.
		/// </summary>
		private class ResumeState : IResumeState
		{
			private readonly IDictionary<Signature, ResumeStateInfo> fileStates;

			public ResumeState(int capacity)
			{
				this.fileStates = new Dictionary<Signature, ResumeStateInfo>(capacity);
			}

			public ResumeStateInfo GetState(string path)
			{
				ResumeStateInfo result;

				if (false == this.GetState(path, out result))
				{
					// A path with no record reads as None rather than throwing.
					return ResumeStateInfo.None;
				}

				return result;
			}

			public ResumeStateInfo GetState(Signature signature)
			{
				// Currently not supported by any implementor (the calling code use the result of PathToSignature)
				throw new NotSupportedException();
			}

			/// <summary>
			/// Builds the data flags (has data, validated as given, virtual if asked) and merges
			/// them into any entry already stored for the signature.
			/// </summary>
			public void ReportFileDataExists(Signature pathSignature, bool validated, bool isVirtualData)
			{
				var state = ResumeStateInfo.None;
				ResumeStateUtils.MarkHasData(ref state);
				ResumeStateUtils.MarkDataValidated(ref state, validated);

				if (isVirtualData)
				{
					ResumeStateUtils.MarkVirtualData(ref state);
				}

				ResumeStateInfo currState;

				if (false == this.fileStates.TryGetValue(pathSignature, out currState))
				{
					this.fileStates.Add(pathSignature, state);
				}
				else
				{
					// currState was read from the same key, so OR-ing it in again adds nothing;
					// the result is the existing flags plus the new ones. For example, an entry
					// holding only meta flags keeps them and gains the data flags. Flags are only
					// added here, never cleared.
					this.fileStates[pathSignature] = (ResumeStateInfo)(byte)((byte)this.fileStates[pathSignature] | (byte)((byte)currState | (byte)state));
				}
			}

			/// <summary>
			/// The same merge as ReportFileDataExists, using the meta flags.
			/// </summary>
			public void ReportFileMetaExists(Signature pathSignature, bool validated)
			{
				var state = ResumeStateInfo.None;
				ResumeStateUtils.MarkHasMeta(ref state);
				ResumeStateUtils.MarkMetaValidated(ref state, validated);

				ResumeStateInfo currState;

				if (false == this.fileStates.TryGetValue(pathSignature, out currState))
				{
					this.fileStates.Add(pathSignature, state);
				}
				else
				{
					this.fileStates[pathSignature] = (ResumeStateInfo)(byte)((byte)this.fileStates[pathSignature] | (byte)((byte)currState | (byte)state));
				}
			}

			private bool GetState(string path, out ResumeStateInfo resumeStateInfo)
			{
				var signature = PathToSignature(path);

				if (false == this.fileStates.TryGetValue(signature, out resumeStateInfo))
				{
					return false;
				}

				return true;
			}
		}

		private static readonly ILogger logger = LogFactory.GetLogger(typeof(SerializableFilePartsTracer));

		/// <summary>
		/// ValidateHeader requires both the id word at offset 0 and the version word at offset 2 to
		/// match exactly.
		/// </summary>
		private const ushort HeaderId = 0x4446;
		private const ushort Ver = 0x100;
		private const ushort HeaderLen = 4;

		private const int IdOffset = 0;
		private const int VerOffset = IdOffset + sizeof(ushort);

		/// <summary>
		/// Default auto-backup interval in seconds (1800 s = 30 min); the
		/// serverDedupStateAutoBackup config value overrides it.
		/// </summary>
		private const long AutoBackupPeriodSec = 1800;

		/// <summary>
		/// Deserialize reads exactly this many bytes per record key, so records only line up if
		/// every written signature has this length.
		/// </summary>
		private const int SignatureLength = 16;

		private readonly IFileSystem backupFileSystem;
		private readonly string backupName;

		private IFileStream stream;
		/// <summary>
		/// Records already appended to the worker stream; a count field is formed from this plus
		/// the states still in memory.
		/// </summary>
		private int serializedElements;

		private DateTime lastBackupTime;

		private static byte[] GetHeader()
		{
			byte[] result = new byte[HeaderLen];

			DataUtils.WriteWord(HeaderId, result, IdOffset);
			DataUtils.WriteWord(Ver, result, VerOffset);

			return result;
		}

		private static void ValidateHeader(byte[] header)
		{
			if (header.Length != HeaderLen)
			{
				throw new SerializationException(string.Format("Header length is {0}, but expected to be {1}", header.Length, HeaderLen));
			}

			ushort actualId = DataUtils.ReadWord(header, IdOffset);

			if (actualId != HeaderId)
			{
				throw new SerializationException(string.Format("Header-id is {0}, but expected to be {1}", actualId, HeaderId));
			}

			ushort ver = DataUtils.ReadWord(header, VerOffset);

			if (ver != Ver)
			{
				throw new SerializationException(string.Format("Header-version is {0}, but expected to be {1}", ver, Ver));
			}
		}

		/// <summary>
		/// Leaves the position at offset HeaderLen, right after the header, which DumpBackup relies
		/// on when it writes the count next.
		/// </summary>
		private static void WriteValidHeader(IFileStream stream)
		{
			stream.Flush();

			stream.Seek(0);
			FileStreamHelper.Write(stream, GetHeader());
		}

		private static void WriteInt(IFileStream writer, int value)
		{
			byte[] buffer = new byte[sizeof(int)];

			DataUtils.WriteDword(value, buffer, 0);
			FileStreamHelper.Write(writer, buffer);
		}

		/// <summary>
		/// A short read, such as from a truncated file, throws instead of returning a partial
		/// value.
		/// </summary>
		private static int ReadInt(IFileStream reader)
		{
			byte[] buffer = new byte[sizeof(int)];
			int byteCount;

			if ((byteCount = reader.Read(buffer, 0, buffer.Length)) != buffer.Length)
			{
				throw new ApplicationException(string.Format("Failed to read value of size {0}, read only {1} bytes", sizeof(int), byteCount));
			}

			return DataUtils.ReadDword(buffer, 0);
		}

		private static void ReadBuffer(IFileStream reader, byte[] buffer)
		{
			int byteCount;

			if ((byteCount = reader.Read(buffer, 0, buffer.Length)) != buffer.Length)
			{
				throw new ApplicationException(string.Format("Failed to read value of size {0}, read only {1} bytes", buffer.Length, byteCount));
			}
		}

		/// <summary>
		/// Records have no length prefix, so the reader depends on both parts having fixed sizes.
		/// </summary>
		private static void SerializeFileState(IFileStream stream, Signature signature, FileState fileState)
		{
			FileStreamHelper.Write(stream, signature.Bytes);

			var buffer = fileState.ToByteArray();
			FileStreamHelper.Write(stream, buffer);
		}

		/// <summary>
		/// Skips the header and the count so that records start at offset 8. A null stream stays
		/// null, which turns off all serialization and backup in this class.
		/// </summary>
		private static IFileStream TryCreateBufferedStreamWriterAndSeekToPosition(IFileStream stream)
		{
			if (null != stream)
			{
				stream.Seek(4 + 4);

				return stream;
			}

			return null;
		}

		/// <summary>
		/// The worker stream is closed later by DisposeStream. lastBackupTime starts now, so the
		/// first auto-backup comes only after a full period.
		/// </summary>
		public SerializableFilePartsTracer(IFileStream workerStream, IFileSystem backupFileSystem, string backupName)
		{
			this.backupFileSystem = backupFileSystem;
			this.backupName = backupName;

			this.stream = TryCreateBufferedStreamWriterAndSeekToPosition(workerStream);

			this.lastBackupTime = DateTime.UtcNow;
		}

		/// <summary>
		/// Writes a self-contained snapshot: it copies the worker stream from offset 0, appends the
		/// in-memory states not yet written, then stamps the header and total count, all without
		/// writing into the worker's own header area.
		/// </summary>
		private void DumpBackup()
		{
			if (null == this.stream)
			{
				return;
			}

			var origPos = this.stream.Position;

			// For example, 120 appended records plus 5 states still in memory give a count of 125.
			int serializedElementsInBackup = this.serializedElements + this.fileStates.Count;

			try
			{
				this.stream.Seek(0);

				using (var tmpStream = this.backupFileSystem.CreateFile(new FileProperties { path = this.backupName, type = FileType.PlainData }, FileStreamFlags.Exclusive | FileStreamFlags.Overwrite))
				{
					byte[] buffer = new byte[64 << 10];
					int byteCount;

					while ((byteCount = this.stream.Read(buffer, 0, buffer.Length)) > 0)
					{
						tmpStream.Write(buffer, 0, byteCount);
					}

					foreach (var element in this.fileStates)
					{
						SerializeFileState(tmpStream, element.Key, element.Value);
					}

					// The header write leaves the position at offset 4, so the count lands
					// directly after it.
					WriteValidHeader(tmpStream);
					WriteInt(tmpStream, serializedElementsInBackup);
				}
			}
			catch (Exception e)
			{
				// Backup failures are logged but not rethrown; the finally block restores the
				// position so later appends continue where they left off.
				logger.WarnFormat("Unable to back up serialized resume state: {0}", e.Message);
				logger.Trace(e.Message, e);
			}
			finally
			{
				this.stream.Seek(origPos);
			}
		}

		override public bool Stop(bool isSuccess)
		{
			lock (Sync)
			{
				SafeEndSerialize(isSuccess);

				return base.Stop(isSuccess);
			}
		}

		override protected void SyncInternalStructures()
		{
			// For example, with the last backup at 10:00, a call at 10:31 sees 1860 s > 1800 s and
			// dumps a backup and resets the clock; a call at 10:29 does nothing.
			long autoBackupPeriodSec = ConfigEnvironment.GetConfigNumericLong("serverDedupStateAutoBackup", AutoBackupPeriodSec);

			if ((DateTime.UtcNow - this.lastBackupTime).TotalSeconds > autoBackupPeriodSec)
			{
				this.DumpBackup();

				this.lastBackupTime = DateTime.UtcNow;
			}
		}

		override public void DisposeResource(FileProperties properties, bool wasFileSkipped)
		{
			lock (Sync)
			{
				// The path is hashed once, and the same signature serves both the base bookkeeping
				// and the record key.
				var signature = PathToSignature(properties.path);

				var fileState = base.DisposeResource(properties, signature);

				if (null != this.stream)
				{
					if (false == wasFileSkipped)
					{
						this.SerializeDisposedFileState(signature, fileState);
					}
				}
			}
		}

		private void SerializeDisposedFileState(Signature signature, FileState fileState)
		{
			if (fileState != null)
			{
				try
				{
					SerializeFileState(this.stream, signature, fileState);
					// The count is increased only after both parts were written, so a record whose
					// write threw is never counted.
					this.serializedElements++;
				}
				catch (Exception)
				{
					// Dispose on error, so we'll not mistakenly reuse incomplete state:
					this.DisposeStream();
				}
			}
		}

		/// <summary>
		/// When isSuccess is false the state is completed with a header and count; when it is true
		/// the file is closed without them. Non-fatal exceptions are logged, and fatal ones are
		/// rethrown.
		/// </summary>
		private void SafeEndSerialize(bool isSuccess)
		{
			if (null != this.stream)
			{
				try
				{
					if (false == isSuccess)
					{
						this.EndSerialize();
					}
					else
					{
						// Just dispose file (without flag valid header and serialized element count - state will become invalid on next exit)
						this.DisposeStream();
					}
				}
				catch (Exception e)
				{
					if (ExceptionUtils.IsExceptionFatal(e))
					{
						throw;
					}

					logger.Warn("Failed to serialize state", e);
				}
			}
		}

		/// <summary>
		/// Requires a non-null stream. Afterwards DisposeResource, DumpBackup and SafeEndSerialize
		/// skip all stream work.
		/// </summary>
		private void DisposeStream()
		{
			logger.TraceFormat("Disposing file-parts-tracer state file with name '{0}'", this.stream.Path);

			this.stream.Dispose();
			this.stream = null;
		}

		/// <summary>
		/// Appends the remaining in-memory states, then writes the count and the header. The
		/// finally block closes the stream even if a write throws, so a partial file is never
		/// appended to again.
		/// </summary>
		private void EndSerialize()
		{
			logger.TraceFormat("Serializing {0} state to '{1}'", typeof(SerializableFilePartsTracer).Name, this.stream.Path);

			try
			{
				foreach (var element in this.fileStates)
				{
					SerializeFileState(this.stream, element.Key, element.Value);
					this.serializedElements++;
				}

				// The count is written at offset 4 before the header is stamped at offset 0.
				this.stream.Seek(HeaderLen);
				WriteInt(this.stream, this.serializedElements);
				WriteValidHeader(this.stream);
			}
			finally
			{
				this.DisposeStream();
			}
		}

		/// <summary>
		/// Disposes the given stream in every case. Throws SerializationException for a null
		/// stream, a bad header or trailing bytes, and ApplicationException for a short record
		/// read.
		/// </summary>
		public static IResumeState Deserialize(IFileStream stream)
		{
			if (null == stream)
			{
				throw new SerializationException("Failed to deserialize state - stream is null");
			}

			logger.TraceFormat("Deserializing {0} state from '{1}'", typeof(SerializableFilePartsTracer).Name, stream.Path);

			IFileStream readStream = stream;
			try
			{
				stream.Seek(0);
				byte[] headerBuffer = new byte[HeaderLen];
				readStream.Read(headerBuffer, 0, headerBuffer.Length);

				ValidateHeader(headerBuffer);

				int serializedElements = ReadInt(readStream);
				// The count becomes the dictionary capacity, so a negative count makes the
				// Dictionary constructor throw ArgumentOutOfRangeException.
				var result = new ResumeState(serializedElements);

				for (int i = 0; i < serializedElements; i++)
				{
					var hash = new byte[SignatureLength];
					ReadBuffer(readStream, hash);

					var fileState = new byte[FileState.SerializedSize];
					ReadBuffer(readStream, fileState);

					var state = FileState.FromByteArray(fileState);

					// One record can report both data and meta, and duplicate signatures merge
					// their flags through the OR in ResumeState.
					if (state.HaveData)
					{
						result.ReportFileDataExists(new Signature(hash), state.IsDataValidated, state.DataIsGen2);
					}

					if (state.HaveMeta)
					{
						result.ReportFileMetaExists(new Signature(hash), state.IsMetaValidated);
					}
				}

				// Bytes left after the declared number of records mean the count and the content
				// disagree, so the whole state is rejected.
				if (readStream.Position != readStream.Length)
				{
					throw new SerializationException(string.Format("Failed to deserialize state from '{0}'", stream.Path));
				}

				return result;
			}
			finally
			{
				if (null != readStream)
				{
					readStream.Dispose();
				}
			}
		}
	}
}
