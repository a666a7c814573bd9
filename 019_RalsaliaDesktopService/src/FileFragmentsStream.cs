/*
 * Presents an ordered list of fragments (offset and size) inside an inner stream as one contiguous
 * stream of a given length. Reads and writes walk the fragments in order, seeking the inner stream
 * to each fragment's start as they move on. currentFragmentIndex and offsetInCurrentFragment track
 * the physical place, while Position tracks the virtual offset. Dispose, Close and Flush go to the
 * inner stream, and many other IFileStream members throw NotImplementedException.
 */
using System;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Signatures;
using static Ralsalia.Desktop.Common.Win32Defs;
using System.Security.AccessControl;

namespace Ralsalia.Desktop.Service
{
	public class FileFragmentsStream : IFileStream
	{
		readonly FileFragment[] fragments;
		readonly IFileStream fullFileStream;

		int currentFragmentIndex;
		/// <summary>
		/// Bytes already consumed in the current fragment, from 0 up to that fragment's Size.
		/// </summary>
		long offsetInCurrentFragment;

		public FileFragmentsStream(IFileStream fileStream, FileFragment[] fragments, long totalRelevantFragmentsSize)
		{
			fullFileStream = fileStream;
			this.fragments = fragments;
			currentFragmentIndex = 0;
			offsetInCurrentFragment = 0;
			// Length is taken as given, not summed from the fragments, and it bounds Seek.
			Length = totalRelevantFragmentsSize;
			// Indexes fragments[0], so an empty fragments array throws here.
			SeekToCurrentFragmentStart();
		}

		void SeekToCurrentFragmentStart()
		{
			fullFileStream.Seek(CurrentFragment.Offset);
		}

		/// <summary>
		/// Example: fragment sizes 10 and 5, reading 12 from the start: 10 bytes from the first
		/// fragment, a move and seek to the second, then 2 more, and Position grows by 12. Asking
		/// for 20 stops at 15 when the fragments run out.
		/// </summary>
		int ActAcrossMultipleFragments(Action<byte[], int, int> action, byte[] buffer, int offsetInBuffer, int totalBytesToProcess)
		{
			int totalBytesProcessed = 0;
			while (totalBytesProcessed < totalBytesToProcess)
			{
				int bytesProcessed = ActFromCurrentFragmentAndAdvance(action, buffer, offsetInBuffer, totalBytesToProcess - totalBytesProcessed);
				totalBytesProcessed += bytesProcessed;
				offsetInBuffer += bytesProcessed;

				if (IsReachedEndOfFragments())
				{
					break;
				}
			}
			Position += totalBytesProcessed;
			return totalBytesProcessed;
		}

		/// <summary>
		/// The int cast holds because the amount is capped by totalBytesToProcess, which is an int.
		/// </summary>
		int ActFromCurrentFragmentAndAdvance(Action<byte[], int, int> action, byte[] buffer, int offsetInBuffer, int totalBytesToProcess)
		{
			if (IsReachedEndOfFragments())
			{
				return 0;
			}
			long bytesLeftInCurrentFragment = CurrentFragment.Size - offsetInCurrentFragment;
			var bytesToProcessFromCurrentFragment = (int)(Math.Min(totalBytesToProcess, bytesLeftInCurrentFragment));
			action(buffer, offsetInBuffer, bytesToProcessFromCurrentFragment);
			offsetInCurrentFragment += bytesToProcessFromCurrentFragment;
			// When the fragment is used up, the stream moves on so the next call starts at the
			// next fragment's offset; zero-size fragments are skipped this way as well.
			if (bytesToProcessFromCurrentFragment == bytesLeftInCurrentFragment)
			{
				MoveToNextFragment();
			}
			return bytesToProcessFromCurrentFragment;
		}

		void MoveToNextFragment()
		{
			currentFragmentIndex++;
			offsetInCurrentFragment = 0;
			// Past the last fragment there is nothing to seek to, since CurrentFragment would
			// index beyond the array.
			if (IsReachedEndOfFragments())
			{
				return;
			}

			SeekToCurrentFragmentStart();
		}

		bool IsReachedEndOfFragments()
		{
			return currentFragmentIndex == fragments.Length;
		}

		/// <summary>
		/// The inner Read may return fewer bytes than asked, so it loops until the exact count is
		/// read; a result of zero or less means the inner data ended before the fragment did.
		/// </summary>
		void ReadExactBytesFromInner(byte[] buffer, int offset, int bytesToRead)
		{
			int actualBytesRead = 0;
			while (actualBytesRead != bytesToRead)
			{
				var totalBytesReadThisTime = fullFileStream.Read(buffer, offset, bytesToRead - actualBytesRead);
				if (totalBytesReadThisTime <= 0)
				{
					throw new System.IO.EndOfStreamException();
				}
				offset += totalBytesReadThisTime;
				actualBytesRead += totalBytesReadThisTime;
			}
		}

		#region IFileStream

		FileFragment CurrentFragment
		{
			get { return fragments[currentFragmentIndex]; }
		}

		public void Dispose()
		{
			this.fullFileStream.Dispose();
		}

		public void BeginRead(byte[] buffer, int offset, int count, FileIoEventHandler onReadComplete, object cookie)
		{
			// Runs synchronously: the callback fires with Success before BeginRead returns.
			var readBytes = Read(buffer, offset, count);
			onReadComplete(this, IoStatus.Success, buffer, readBytes, cookie);
		}

		public void BeginWrite(byte[] buffer, int offset, int count, FileIoEventHandler onWriteComplete, object cookie)
		{
			Write(buffer, offset, count);
			onWriteComplete(this, IoStatus.Success, buffer, count, cookie);
		}

		public void Write(byte[] buffer, int offset, int count)
		{
			ActAcrossMultipleFragments(fullFileStream.Write, buffer, offset, count);
		}

		public int Read(byte[] buffer, int offset, int count)
		{
			return ActAcrossMultipleFragments(ReadExactBytesFromInner, buffer, offset, count);
		}

		/// <summary>
		/// Subtracts fragment sizes until the offset falls inside one. Example: sizes 10 and 5,
		/// Seek(12) gives fragment 1 at offset 2, and the inner stream seeks to fragments[1].Offset
		/// + 2.
		/// </summary>
		public void Seek(long offset)
		{
			if (offset > Length)
			{
				throw new ArgumentException(string.Format("Requested offset {0} for size {1}", offset, Length));
			}

			long virtualOffset = offset;
			for (int i = 0; i < fragments.Length; i++)
			{
				if (virtualOffset < fragments[i].Size)
				{
					currentFragmentIndex = i;
					offsetInCurrentFragment = virtualOffset;
					fullFileStream.Seek(fragments[i].Offset + virtualOffset);
					Position = offset;

					return;
				}
				virtualOffset -= fragments[i].Size;
			}

			// Reached when the offset is not below the total of the fragment sizes, such as
			// Seek(15) with sizes 10 and 5, even though Length allowed it.
			throw new ArgumentException();
		}

		/// <summary>
		/// Changed only by Seek and by the running total in ActAcrossMultipleFragments.
		/// </summary>
		public long Position { get; private set; }

		public void Lock(long offset, long len)
		{
			throw new NotImplementedException();
		}

		public void Unlock(long offset, long len)
		{
			throw new NotImplementedException();
		}

		public void Flush()
		{
			fullFileStream.Flush();
		}

		public void Close()
		{
			fullFileStream.Close();
		}

		public string Path { get; private set; }
		public long Length { get; private set; }

		public void SetMetadata(MetaData metaData)
		{
			throw new NotImplementedException();
		}

		public void SetLength(long length)
		{
			throw new NotImplementedException();
		}

		public void SetHints(FileStreamFlags flags)
		{
			throw new NotImplementedException();
		}

		public FileStreamFlags GetHints()
		{
			throw new NotImplementedException();
		}

		public Signature Signature { get; private set; }

		public void SetSignature(Ralsalia.Common.Signatures.Signature sig)
		{
			throw new NotImplementedException();
		}

		public void Close(Action<IoStatus> onCloseStreamComplete)
		{
			throw new NotImplementedException();
		}

		#endregion
	}
}
