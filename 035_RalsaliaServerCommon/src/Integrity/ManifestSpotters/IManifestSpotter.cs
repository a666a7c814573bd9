/*
 * Disposable lookup that finds the manifest node matching a given source node.
 */
using System;
using Ralsalia.Common.Manifest;

namespace Ralsalia.Server.Common.Integrity.ManifestSpotters {
	public interface IManifestSpotter : IDisposable {
		ManifestNode GetMatchingNode(ManifestNode source);
	}
}
