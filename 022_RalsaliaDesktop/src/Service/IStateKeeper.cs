/*
 * Holds the announcement to show with its details, and the disk space needed with its drive letter
 * and issue type.
 */
#region

using System.Management;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Notification;

#endregion

namespace Ralsalia.Desktop.Service
{
	public interface IStateKeeper
	{
		Announcement CurrentAnnouncement { get; set; }

		string AnnouncementDetails { get; set; }

		ulong RequiredDiskSpace { get; set; }

		string RequiredDiskSpaceDriveLetter { get; set; }
		
		DiskSpaceIssueType DiskSpaceIssueType { get; set; }
	}
}
