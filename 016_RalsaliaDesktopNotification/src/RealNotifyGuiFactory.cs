/*
 * Builds the notifier's GUI objects and wraps most of them in proxies that receive the
 * DispatchForm. The notify, boot-nag and boot-block GUIs are created once in the constructor and
 * the same instances are returned on every request. Single-file-restore and recycle-bin GUIs are
 * built fresh on each call.
 */
using System.Windows.Forms;

namespace Ralsalia.Desktop.Notification
{
	/// <inheritdoc />
	public class RealNotifyGuiFactory : INotifyGuiFactory
	{
		private INotifyGui notifyGui;

		private IBootNagGui bootNagGui;

		private DispatchForm dispatchForm;

		private BootBlockGui bootBlockGui;

		private NotifyGui nonProxiedNotifyGui;

		/// <summary>
		/// Exposes the unwrapped NotifyGui as an ApplicationContext, bypassing the proxy that
		/// GetNotifyGui returns.
		/// </summary>
		public ApplicationContext NonProxiedGui => nonProxiedNotifyGui;

		public RealNotifyGuiFactory(DispatchForm dispatchForm, bool isWinPeMode)
		{
			this.dispatchForm = dispatchForm;
			nonProxiedNotifyGui = CreateNonProxiedNotifyGui(isWinPeMode);
			notifyGui = new NotifyGuiProxy(nonProxiedNotifyGui, dispatchForm);
			bootNagGui = new BootNagGuiProxy(new BootNagGui(), dispatchForm);
			// The boot-block GUI is the only long-lived one that is not wrapped in a proxy with
			// the DispatchForm.
			bootBlockGui = new BootBlockGui();
		}

		private NotifyGui CreateNonProxiedNotifyGui(bool isWinPeMode)
		{
			if (isWinPeMode)
			{
				// In WinPE mode a NotifyGuiSmithy is used wherever the plain NotifyGui would be.
				return new NotifyGuiSmithy();
			}
			return new NotifyGui();
		}

		/// <inheritdoc />
		public ISingleFileRestoreGui CreateSingleFileRestoreGui(string path, bool isFile, ISingleFileRestoreLogic logic)
		{
			return new SingleFileRestoreGuiProxy(new SingleFileRestoreGui(path, isFile, logic), dispatchForm);
		}

		/// <inheritdoc />
		public IRecycleBinGui CreateRecycleBinGui(IRecycleBinLogic logic)
		{
			return new RecycleBinGuiProxy(new RecycleBinGui(logic), dispatchForm);
		}

		/// <inheritdoc />
		public INotifyGui GetNotifyGui()
		{
			return notifyGui;
		}

		/// <inheritdoc />
		public IBootNagGui GetBootNagGui()
		{
			return bootNagGui;
		}

		/// <inheritdoc />
		public void SetTellerLogic(ITellerLogic logic)
		{
		}

		/// <inheritdoc />
		public IBootBlockGui GetBootBlockGui()
		{
			return bootBlockGui;
		}
	}
}
