/*
 * Names the action for a clicked notification balloon; INotifyGui.ShowBalloon receives it.
 */
#region

#endregion

namespace Ralsalia.Desktop.Notification
{
	public enum BalloonClickResult
	{
		ShowStatusWindow,
		ShowStreamingWindow,
		StartDiskCleanup,
		DoNothing,
	}
}
