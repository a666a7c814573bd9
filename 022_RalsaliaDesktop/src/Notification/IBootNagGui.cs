/*
 * Controls the boot-nag window: it sets the reboot type, shows the window with a timeout in
 * seconds, updates progress and hides it.
 */
namespace Ralsalia.Desktop.Notification
{
	public interface IBootNagGui
	{
		void SetRebootRequestType(RebootRequestType rebootRequestType, bool showProgress);

		void ShowGui(bool showProgress, uint bootNagTimeoutInSeconds);

		void HideGui();

		void UpdateProgress(int seconds);

		bool IsVisible { get; }
	}
}
