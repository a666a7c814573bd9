using Ralsalia.Common.Dedup;
using Ralsalia.Common.FileSystem;

namespace Ralsalia.Server.Common.FileSystem {
	/// <summary>
	/// Represents a dedup index and file system connector, which could conveniently
	/// move files and directories around.
	/// </summary>
	public interface IFileSystemConnector {
		/// <summary>
		/// Gets the source file system.
		/// </summary>
		IFileSystem SrcFileSystem { get; }

		/// <summary>
		/// Gets the destination file system.
		/// </summary>
		IFileSystem DstFileSystem { get; }

		/// <summary>
		/// Changes the source.
		/// </summary>
		/// <param name="newSrc"></param>
		void ChangeSrc(string newSrc);

		/// <summary>
		/// Changes the destination.
		/// </summary>
		/// <param name="newDst"></param>
		void ChangeDst(string newDst);

		/// <summary>
		/// Moves a file from the source file system/index to the destination one.
		/// </summary>
		/// <param name="srcPath"></param>
		/// <param name="dstPath"></param>
		void MoveFile(string srcPath, string dstPath);

		/// <summary>
		/// Moves a directory from the source file system/index to the destination one.
		/// </summary>
		/// <param name="srcPath"></param>
		/// <param name="dstPath"></param>
		void MoveDir(string srcPath, string dstPath);

		/// <summary>
		/// Copies a file from the source file system/index to the destination one.
		/// </summary>
		/// <param name="srcProperties">Holds the signature of the source file as well as the data stream.</param>
		/// <param name="dstPath"></param>
		void CopyFile(FileProperties srcProperties, string dstPath);

		/// <summary>
		/// Copies a file's metadata from the source file system to the destination one.
		/// </summary>
		/// <param name="srcProperties">Holds the signature of the source file as well as the data stream.</param>
		/// <param name="dstPath"></param>
		void CopyMetaData(FileProperties srcProperties, string dstPath);
	}
}
