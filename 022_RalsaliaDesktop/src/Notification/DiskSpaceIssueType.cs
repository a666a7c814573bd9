#region

#endregion

namespace Ralsalia.Desktop.Notification
{
	/// <summary>
	/// Numbering starts at 1, so zero means no issue was set.
	/// </summary>
	public enum DiskSpaceIssueType
	{
		/// <summary>
		/// The size of downloaded image that needs to be downloaded
		/// </summary>
		DownloadDiskSpaceIssue = 1,
		
		/// <summary>
		/// The size of VSS snapshots for all volume
		/// </summary>
		VssDiskSpaceIssue
	}
}
