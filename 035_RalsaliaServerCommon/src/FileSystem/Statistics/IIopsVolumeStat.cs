/*
 * Per-volume I/O counters, where most Inc methods take no argument, while reads, writes, flushes
 * and attribute calls take a count.
 */
namespace Ralsalia.Server.Common.FileSystem.Statistics {
	public interface IIopsVolumeStat {
		void Stop();
		void IncOpenFile();
		void IncMoveFile();
		void IncMoveDir();
		void IncDeleteFile();
		void IncCloseFile();
		void IncFileAttributes(int value);
		void IncDeleteDir();
		void IncReadFile(long operations);
		void IncWriteFile(long operations);
		void IncCreateDir();
		void IncCopyFile();
		void IncEnumerateDir();
		void IncLockFile();
		void IncFlush(long operations);
		/// <summary>
		/// These take byte amounts, unlike IncReadFile and IncWriteFile, which take operation
		/// counts.
		/// </summary>
		void IncReadBytes(long bytes);
		void IncWriteBytes(long bytes);
	}
}
