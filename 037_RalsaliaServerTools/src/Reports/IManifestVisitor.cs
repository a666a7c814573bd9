using Ralsalia.Common.Manifest;

namespace Ralsalia.Server.Tools.Reports
{
	/// <summary>
	/// The visitor ServerCvdReport hands each CVD's manifest to: StartManifest and EndManifest
	/// bracket the nodes of one CVD, Done follows the last CVD.
	/// </summary>
	public interface IManifestVisitor
	{
		void StartManifest(long cvdId);

		void Visit(ManifestNode node);

		void EndManifest();

		void Done();
	}
}
