/*
 * Base class for the management presenters. It owns a connection adapter for the given server and
 * snap-in and routes every background/foreground pair through it. It raises Transitioning whenever
 * InTransition is set. It offers confirm dialogs that raise GoToView for the task or report list,
 * and it wraps actions so that an in-progress window appears only when they run longer than the
 * timer interval.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Forms;
using System.ServiceModel;
using Management.ClientCommon;
using Management.ClientCommon.Helper;
using Management.ClientCommon.Presenters;
using Management.ClientCommon.Windows;
using Ralsalia.Common;
using Ralsalia.Management.Common;
using Timer = System.Timers.Timer;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Resources;

namespace Ralsalia.Management.ClientLogic.Presentation
{
    public abstract class AbstractPresenter : IPresenter
    {
        protected const int MaxVisiblePageSize = 1000;
        /// <summary>
        /// Delay in milliseconds before the in-progress window is shown, so actions that finish
        /// sooner never show it.
        /// </summary>
        private const int Interval = 1000;
        private readonly ServerConnectionAdapter serverConnectionAdapter;
        protected readonly string serverIP;
        protected readonly IManagementSnapin snapin;

        protected AbstractPresenter(String serverIP, IManagementSnapin snapin)
        {
            this.serverConnectionAdapter = new ServerConnectionAdapter(snapin, serverIP);
            this.serverIP = serverIP;
            this.snapin = snapin;
        }

        protected IManagementSnapin Snapin { get { return snapin; } }

        /// <summary>
        /// Every ASyncInvoke overload hands its delegates to the adapter created in the
        /// constructor, passing null for any missing exception handler or finally action.
        /// </summary>
        protected void ASyncInvoke(Action backgroundMethod,
                                   Action foregroundMethod)
        {
            this.serverConnectionAdapter.ASyncInvoke(backgroundMethod, foregroundMethod, null);
        }

        protected void ASyncInvoke<T>(Func<T> backgroundMethod, Action<T> foregroundMethod)
        {
            this.serverConnectionAdapter.ASyncInvoke(backgroundMethod, foregroundMethod, null);
        }

        protected void ASyncInvoke<T>(Func<T> backgroundMethod,
                                           Action<T> foregroundMethod,
                                           Action<Exception> handleException)
        {
            this.serverConnectionAdapter.ASyncInvoke(backgroundMethod, foregroundMethod, handleException, null);
        }

        protected void ASyncInvoke(Action backgroundMethod,
                                   Action foregroundMethod,
                                   Action<Exception> handleException)
        {
            this.serverConnectionAdapter.ASyncInvoke(backgroundMethod, foregroundMethod, handleException, null);
        }

        protected void ASyncInvoke(Action backgroundMethod,
                                   Action foregroundMethod,
                                   Action<Exception> handleException,
                                   Action finallyAction)
        {
            this.serverConnectionAdapter.ASyncInvoke(backgroundMethod, foregroundMethod, handleException, finallyAction);
        }

        protected static string GetErrString(Exception e)
        {
            // Only management server faults get a description. Any other exception yields an empty
            // string, not null.
            if (e is FaultException<ManagementServerFaultCode>)
                return ManagementServerFaultCode.GetExceptionDescription(e);
            return string.Empty;
        }

        private bool inTransition;

        protected bool InTransition
        {
            get { return inTransition; }
            // Each assignment raises Transitioning, even when the value does not change.
            set { inTransition = value; InvokeTransitioning(value); }
        }

        public event Action<bool>
            Transitioning;

        public virtual void Close()
        {
        }

        public void RebuildView()
        {
        }

        private void InvokeTransitioning(bool obj)
        {
            // Copying to a local first means a handler removed between the null check and the call
            // cannot turn the call into a call on null.
            var handler = Transitioning;
            if (handler != null)
            {
                handler(obj);
            }
        }

        protected Action InProgressAction(Action action, string title)
        {
            // Returns a delegate instead of running the action, so the wrapped action can be
            // passed on and run later.
            return () => InProgressAction(title, action);
        }

        private void InProgressAction(string title, Action action)
        {
            bool actionCompleted = false;
            IInProgressPresenter inProgressPresenter = null;
            // Example: an action that lasts 3 s lets the timer fire at 1 s and show the window,
            // and the finally block hides it at 3 s. An action that lasts 0.5 s stops the timer
            // before it fires.
            var timer = new Timer { Interval = Interval };
            timer.Elapsed += delegate
                {
                    // Stopping and closing inside the handler makes the timer fire at most once.
                    timer.Stop();
                    timer.Close();
                    snapin.DoInvoke((Action) delegate
                        {
                            // Checked again inside the invoked delegate because the action may
                            // have finished between the timer firing and this delegate running.
                            if (!actionCompleted)
                            {
                                inProgressPresenter = ClientEnvironment.CreateInProgressPresenter(snapin);
                                inProgressPresenter.Title = title;
                                inProgressPresenter.Show();
                            }
                        });
                };
            timer.Start();

            try
            {
                action();
            }
            finally
            {
               // Runs even when the action throws, so the timer is still stopped and the window
               // still hidden while the exception propagates.
               actionCompleted = true;
               timer.Stop();
               timer.Close();
               snapin.DoInvoke((Action) delegate
                    {
                        if (inProgressPresenter != null)
                        {
                            inProgressPresenter.Hide();
                        }
                    });
            }
        }

        protected virtual void ShowGoToTasksViewMessage(string action)
        {
            // The view switch happens only when the user confirms, and declining raises nothing.
            if (snapin.ShowConfirmActionMessage(ManagementStrings.WouldYouLikeToSwitchToTheTaskListView(action), action))
            {
                OnGoToView(NodeType.TasksView);
            }
        }

        protected void ShowGoToReportViewMessage(string action)
        {
            if (snapin.ShowConfirmActionMessage(ManagementStrings.WouldYouLikeToSwitchToTheReportListView(action), action))
            {
                OnGoToView(NodeType.ReportView);
            }
        }

        public event Action
            <NodeType> GoToView;

        private void OnGoToView(NodeType nodeType)
        {
            // With no subscriber, the request is dropped.
            if (GoToView != null)
            {
                GoToView(nodeType);
            }
        }
    }
}
