/*
 * Starts and stops tracking a page file by its path.
 */
#region

using System.Management;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;

#endregion

namespace Ralsalia.Desktop.Service
{
	public interface IPageFileTracker
	{
		void TrackPageFile(string path);

		void UntrackPageFile(string path);
	}
}
