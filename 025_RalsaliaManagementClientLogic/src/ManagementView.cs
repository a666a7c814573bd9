/*
 * Base class for management views that turns lifecycle calls from the host into events that
 * presenters subscribe to. Initialize marks the view active and raises Load, and shutdown marks it
 * inactive and then calls the subclass's Close. Show, Hide and Refresh are raised from public
 * handlers, while Closing and CopyAction are raised only through protected helpers that subclasses
 * call. The snap-in and server address are read through ViewEnvironment, so it must be assigned
 * before they are used.
 */
using System;
using Management.ClientCommon;
using Management.ClientCommon.Presenters;
using Management.ClientCommon.Views;

namespace Ralsalia.Management.ClientLogic
{
    public abstract class ManagementView : IManagementView
    {
        /// <summary>
        /// Set to true in OnInitialize and to false in OnShutdown before Close runs, so subclasses
        /// can tell whether the view is still live.
        /// </summary>
        protected bool isViewActive;

        public event Action Load;
        public event Action Show;
        public event Action Hide;
        public event Action Closing;
        public event Action RefreshAction;
        public event Action CopyAction;

        protected IManagementSnapin SnapIn
        {
            get { return ViewEnvironment.Snapin; }
        }

        protected string ServerIP
        {
            get { return ViewEnvironment.ServerIP; }
        }

        /// <summary>
        /// Returns null because this base class supplies no presenter of its own.
        /// </summary>
        public virtual IPresenter OnInitialize()
        {
            isViewActive = true;
            NotifyLoad();
            return null;
        }

        public abstract void Close();

        public virtual void OnInitializeControl()
        {
        }

        protected void NotifyLoad()
        {
            if (Load != null)
            {
                Load();
            }
        }

        public virtual void OnShow()
        {
            if (Show != null)
            {
                Show();
            }
        }

        public virtual void OnHide()
        {
            if (Hide != null)
            {
                Hide();
            }
        }

        protected void InvokeClosing()
        {
            if (Closing != null)
            {
                Closing();
            }
        }

        protected void InvokeCopyAction()
        {
            if (CopyAction != null)
            {
                CopyAction();
            }
        }

        public void OnRefresh()
        {
            InvokeOnRefreshAction();
        }

        /// <summary>
        /// Invokes the refresh action.
        /// </summary>
        protected void InvokeOnRefreshAction()
        {
            if (RefreshAction != null)
            {
                RefreshAction();
            }
        }

        public virtual void OnShutdown()
        {
            isViewActive = false;
            // The flag is cleared first, so anything Close triggers already sees the view as
            // inactive.
            Close();
        }

        /// <summary>
        /// Runs the action at once on the calling thread, and a null action is ignored.
        /// </summary>
        public void OnSyncAction(Action action)
        {
            if (action != null)
            {
                action();
            }
        }

        #region IManagementView Members

        public IManagementViewEnvironment ViewEnvironment { get; set; }

        #endregion
    }
}
