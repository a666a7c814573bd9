using Ralsalia.Common.Manifest;

namespace Ralsalia.Server.Tools.NewHomeServerCvdReport
{
	/// <summary>
	/// Sees the files of each CVD's manifest in turn, between StartManifest and EndManifest, and
	/// is told when the last CVD is done.
	/// </summary>
	public interface IManifestVisitor
	{
		void StartManifest(long cvdId);

		void Visit(FileEntry node);

		void EndManifest();

		void Done();
	}
}
