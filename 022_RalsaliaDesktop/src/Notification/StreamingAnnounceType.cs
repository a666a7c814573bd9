/*
 * Numbered from 1, so zero names no announcement type.
 */
namespace Ralsalia.Desktop.Notification
{
	public enum StreamingAnnounceType
	{
		Blocking = 1,
		Downloading = 2,
		Completed = 3,
		Discontinue = 4,
	}
}
