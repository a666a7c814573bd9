using Ralsalia.Common;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Server.Common.FileSystem.Flattening.DiffFile {
	/// <summary>
	/// Represent a diff file connector - an object which connects two files to one diff file.
	/// </summary>
	public interface IDiffFileMerger {
		/// <summary>
		/// Merges the given source file stream and signature with a diff file connected by the dest file stream. The merge is saved to the destination stream.
		/// </summary>
		/// <param name="srcSig"></param>
		/// <param name="srcStream"></param>
		/// <param name="dstStream"></param>
		void Merge(Signature srcSig, IFileStream srcStream, IFileStream dstStream, IQueueStatus queueStatus);
	}
}
