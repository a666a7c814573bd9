/*
 * Shows or hides the boot-block window that INotifyGuiFactory.GetBootBlockGui supplies.
 */
namespace Ralsalia.Desktop.Notification
{
	public interface IBootBlockGui
	{
		void ShowGui();
		void HideGui();
	}
}
