/*
 * Forwards every INotifyGui call to the wrapped NotifyGui on the thread that owns the dispatch
 * form, and calls it directly when already on that thread. Status, balloon and streaming-balloon
 * calls are queued with BeginInvoke and return at once. The rest use Invoke, which blocks the
 * caller until the GUI has handled the call and rethrows the GUI's exceptions to the caller. The
 * private delegate types give each NotifyGui method a matching signature, so the argument list
 * passed beside them must match it in count and type.
 */
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;

using System.Windows.Forms;

namespace Ralsalia.Desktop.Notification
{
    public class NotifyGuiProxy : INotifyGui
    {
        private readonly NotifyGui gui;
        /// <summary>
        /// Held as a plain Form because only its thread affinity is used. InvokeRequired is false
        /// while no window handle has been created, and in that case calls run on the calling
        /// thread.
        /// </summary>
        private readonly System.Windows.Forms.Form dispatchForm;

        public NotifyGuiProxy(NotifyGui gui, DispatchForm dispatchForm)
        {
            this.gui = gui;
            this.dispatchForm = dispatchForm;
        }

        /// <summary>
        /// Synchronous: the caller resumes only after gui.ShowServiceIsDownMessage has returned on
        /// the GUI thread.
        /// </summary>
        public void ShowServiceIsDownMessage()
        {
            if (dispatchForm.InvokeRequired)
            {
                dispatchForm.Invoke(new MethodInvoker(gui.ShowServiceIsDownMessage));
            }
            else
            {
                gui.ShowServiceIsDownMessage();
            }
        }

        public void SetStatus(DesktopServiceStatus status)
        {
            if (dispatchForm.InvokeRequired)
            {
                // BeginInvoke queues the update and returns immediately; an exception from
                // gui.SetStatus surfaces on the GUI thread, not in this caller.
                dispatchForm.BeginInvoke(new SetStatusDelegate(gui.SetStatus), status);
            }
            else
            {
                gui.SetStatus(status);
            }
        }


        public void SetStreamingStatus(DesktopStreamingStatus status)
        {
            if (dispatchForm.InvokeRequired)
            {
                dispatchForm.BeginInvoke(new SetStreamingStatusDelegate(gui.SetStreamingStatus), status);
            }
            else
            {
                gui.SetStreamingStatus(status);
            }
        }

        public void ShowBalloon(BalloonClickResult clickResult, int timeout, string tipTitle, string tipText, ToolTipIcon icon)
        {
            if (dispatchForm.InvokeRequired)
            {
                // The five arguments go into the params array in ShowBalloonDelegate parameter
                // order.
                dispatchForm.BeginInvoke(new ShowBalloonDelegate(gui.ShowBalloon), clickResult, timeout, tipTitle, tipText, icon);
            }
            else
            {
                gui.ShowBalloon(clickResult, timeout, tipTitle, tipText, icon);
            }
        }

        public void ShowStreamingBalloon(string message, string filename, string requestorPath, string requestorName, StreamingAnnounceType type)
        {
            if (dispatchForm.InvokeRequired)
            {
                dispatchForm.BeginInvoke(new ShowStreamingBalloonDelegate(gui.ShowStreamingBalloon), message, filename, requestorPath, requestorName, type);
            }
            else
            {
                gui.ShowStreamingBalloon(message, filename, requestorPath, requestorName, type);
            }
        }

        public void HideStreamingBalloon(string filename)
        {
            if (dispatchForm.InvokeRequired)
            {
                dispatchForm.BeginInvoke(new HideStreamingBalloonDelegate(gui.HideStreamingBalloon), filename);
            }
            else
            {
                gui.HideStreamingBalloon(filename);
            }
        }


        /// <summary>
        /// With Invoke, the caller continues only after the visibility has actually changed.
        /// </summary>
        public void SetVisible(bool visible)
        {
            if (dispatchForm.InvokeRequired)
            {
                dispatchForm.Invoke(new SetVisibleDelegate(gui.SetVisible), visible);
            }
            else
            {
                gui.SetVisible(visible);
            }
        }

        public void OnSelfKittingProvisionInitializing()
        {
            if (dispatchForm.InvokeRequired)
            {
                dispatchForm.Invoke(new SetSelfKittingDelegate(gui.OnSelfKittingProvisionInitializing));
            }
            else
            {
                gui.OnSelfKittingProvisionInitializing();
            }
        }

        /// <summary>
        /// Blocks the calling thread until gui.AskForCredentials returns.
        /// </summary>
        public void AskForCredentials(string userMessage, AuthenticateType authType)
        {
            if (dispatchForm.InvokeRequired)
            {
                dispatchForm.Invoke(new AskForCredentialsDelegate(gui.AskForCredentials), userMessage, authType);
            }
            else
            {
                gui.AskForCredentials(userMessage, authType);
            }
        }

        public void OnActivateFailure(ServerError error)
        {
            if (dispatchForm.InvokeRequired)
            {
                dispatchForm.Invoke(new OnActivateFailureDelegate(gui.OnActivateFailure), error);
            }
            else
            {
                gui.OnActivateFailure(error);
            }
        }

        public void OnActivateSuccess()
        {
            if (dispatchForm.InvokeRequired)
            {
                dispatchForm.Invoke(new MethodInvoker(gui.OnActivateSuccess));
            }
            else
            {
                gui.OnActivateSuccess();
            }
        }

        public void ShowMenu()
        {
            if (dispatchForm.InvokeRequired)
            {
                dispatchForm.Invoke(new MethodInvoker(gui.ShowMenu));
            }
            else
            {
                gui.ShowMenu();
            }
        }

        /// <summary>
        /// Typed delegates are needed because Invoke and BeginInvoke take a Delegate plus a loose
        /// argument array; MethodInvoker covers three of the parameterless calls.
        /// </summary>
        delegate void AskForCredentialsDelegate(string userMessage, AuthenticateType type);

        delegate void HideStreamingBalloonDelegate(string filename);

        delegate void OnActivateFailureDelegate(ServerError error);

        delegate void SetSelfKittingDelegate();

        delegate void SetStatusDelegate(DesktopServiceStatus status);

        delegate void SetStreamingStatusDelegate(DesktopStreamingStatus status);

        delegate void SetVisibleDelegate(bool visible);

        delegate void ShowBalloonDelegate(BalloonClickResult balloonClickResult, int timeout, string tipTitle, string tipText, ToolTipIcon icon);

        delegate void ShowStreamingBalloonDelegate(string message, string filename, string requestorPath, string requestorName, StreamingAnnounceType type);

    }
}
