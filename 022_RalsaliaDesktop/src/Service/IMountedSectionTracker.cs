/*
 * Looks up and removes mounted-section info keyed by session id; the lookup reports absence
 * through its bool result.
 */
#region

using System.Management;
using Ralsalia.Desktop.Common;

#endregion

namespace Ralsalia.Desktop.Service
{
	public interface IMountedSectionTracker
	{
		bool TryGetMountedSectionInfo(uint sessionId, out IMountedSectionInfo info);

		void RemoveMountedSection(uint sessionId);
	}
}
