/*
 * The Create methods build a restore or recycle-bin window bound to the logic it calls, and the
 * Get methods return the notify and boot windows.
 */
namespace Ralsalia.Desktop.Notification
{
	public interface INotifyGuiFactory
	{
		ISingleFileRestoreGui CreateSingleFileRestoreGui(string path, bool isFile, ISingleFileRestoreLogic logic);

		IRecycleBinGui CreateRecycleBinGui(IRecycleBinLogic logic);

		void SetTellerLogic(ITellerLogic logic);

		INotifyGui GetNotifyGui();

		IBootNagGui GetBootNagGui();

		IBootBlockGui GetBootBlockGui();
	}
}
