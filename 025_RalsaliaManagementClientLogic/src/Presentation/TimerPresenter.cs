/*
 * Base for presenters that refresh on a WinForms timer. Every 15 seconds a tick calls the
 * subclass's PeriodicRefresh unless a transition is under way. Hiding stops the timer and showing
 * restarts it, while Close unhooks and disposes it.
 */
namespace Ralsalia.Management.ClientLogic.Presentation
{
	using System;
	using System.Windows.Forms;

	using global::Management.ClientCommon;

	public abstract class TimerPresenter : AbstractPresenter
	{
		private Timer timer;
		protected bool isShown;
		protected abstract void PeriodicRefresh();

		protected TimerPresenter(string serverIP, IManagementSnapin managementSnapin, Timer timer)
			: base(serverIP, managementSnapin)
		{
			//init: set to screen showen to true. On close set to false
			isShown = true;
			// Without a timer, isShown is still tracked, but no refresh ever runs.
			if (timer == null)
			{
				return;
			}
			timer.Interval = 15000;
			timer.Tick += InternalPeriodicRefresh;
			timer.Enabled = true;
			this.timer = timer;

		}

		void InternalPeriodicRefresh(object sender, EventArgs e)
		{
			if(!InTransition)
			{
				PeriodicRefresh();
			}
		}

		protected void OnHide()
		{
			CloseTimer();
		}

		public override void Close()
		{
			CloseTimer();
			if (timer != null)
			{
				timer.Tick -= InternalPeriodicRefresh;

				timer.Dispose();
				timer = null;
			}

			base.Close();
		}

		private void CloseTimer()
		{
			isShown = false;
			if (timer == null)
			{
				return;
			}
			// For PendingDeviceListPresenter the timer keeps ticking while hidden; only isShown is
			// cleared.
			if (GetType() != typeof(PendingDeviceListPresenter))
			{
				timer.Enabled = false;
			}
		}

		protected virtual void OnShow()
		{
			isShown = true;
			if (timer == null)
			{
				return;
			}

			timer.Enabled = true;
		}
	}
}
