using Ralsalia.Common.Manifest;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Server.Tools.NewHomeServerCvdReport.Sis
{
	/// <summary>
	/// The storage report's view of the single-instance store: the files of the CVDs are added,
	/// and each data signature leads to its entry.
	/// </summary>
	public interface ISis
	{
		void Add(int cvdId, FileEntry file);

		bool HasEntry(Signature sign);

		ISisEntry GetEntryBySignature(Signature signature);
	}
}
