/*
 * GetEnumerator returns an IEnumerable rather than an IEnumerator, so callers foreach over its
 * result rather than over the iterator itself.
 */
#region

using System.Collections.Generic;
using System.Management;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;

#endregion

namespace Ralsalia.Desktop.Service
{
	public interface IMyManifestNodeIterator
	{
		IEnumerable<NodeAndType> GetEnumerator();
	}
}
