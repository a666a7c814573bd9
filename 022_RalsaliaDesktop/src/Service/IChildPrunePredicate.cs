/*
 * Decides whether a manifest node counts as a child for pruning.
 */
using Ralsalia.Common.Manifest;

namespace Ralsalia.Desktop.Service
{
	public interface IChildPrunePredicate
	{
		bool IsChildOf(ManifestNode node);
	}
}
