/*
 * Lets logic disable and re-enable a window and report a finished download with its path.
 */
#region


#endregion

namespace Ralsalia.Desktop.Notification
{
	public interface IParentForm
	{
		void Enable();
		void Disable();
		void DownloadCompleted(string path, bool isFile);
	}
}
