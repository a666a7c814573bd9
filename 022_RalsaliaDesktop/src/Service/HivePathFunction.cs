/*
 * Maps a logical path and an image identifier to a path string.
 */
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Desktop.Service
{
	public delegate string HivePathFunction(string logicalPath, ImageIdentifier identifier);
}
