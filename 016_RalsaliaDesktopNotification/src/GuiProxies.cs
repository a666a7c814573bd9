using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Notification
{
    /// <summary>
    /// Runs a GUI call on the thread that owns the dispatch form, as NotifyGuiProxy does: calls
    /// from other threads (remoting, WCF callbacks, timers) are posted without waiting, or waited
    /// for where a value comes back.
    /// </summary>
    public abstract class GuiProxy
    {
        private readonly Form dispatchForm;

        protected GuiProxy(Form dispatchForm)
        {
            this.dispatchForm = dispatchForm;
        }

        protected void Post(MethodInvoker call)
        {
            if (dispatchForm.InvokeRequired)
            {
                dispatchForm.BeginInvoke(call);
            }
            else
            {
                call();
            }
        }

        protected void Send(MethodInvoker call)
        {
            if (dispatchForm.InvokeRequired)
            {
                dispatchForm.Invoke(call);
            }
            else
            {
                call();
            }
        }

        protected TResult Send<TResult>(Func<TResult> call)
        {
            return dispatchForm.InvokeRequired ? (TResult)dispatchForm.Invoke(call) : call();
        }
    }

    public class BootNagGuiProxy : GuiProxy, IBootNagGui
    {
        private readonly IBootNagGui gui;

        public BootNagGuiProxy(IBootNagGui gui, Form dispatchForm) : base(dispatchForm)
        {
            this.gui = gui;
        }

        public void SetRebootRequestType(RebootRequestType rebootRequestType, bool showProgress)
        {
            Send(() => gui.SetRebootRequestType(rebootRequestType, showProgress));
        }

        public void ShowGui(bool showProgress, uint bootNagTimeoutInSeconds)
        {
            Send(() => gui.ShowGui(showProgress, bootNagTimeoutInSeconds));
        }

        public void HideGui()
        {
            Send(gui.HideGui);
        }

        public void UpdateProgress(int seconds)
        {
            Post(() => gui.UpdateProgress(seconds));
        }

        public bool IsVisible
        {
            get { return Send(() => gui.IsVisible); }
        }
    }

    public class RecycleBinGuiProxy : GuiProxy, IRecycleBinGui
    {
        private readonly IRecycleBinGui gui;

        public RecycleBinGuiProxy(IRecycleBinGui gui, Form dispatchForm) : base(dispatchForm)
        {
            this.gui = gui;
        }

        public void ShowGui()
        {
            Post(gui.ShowGui);
        }

        public void SetArchives(IEnumerable<ArchiveItem> archives)
        {
            Post(() => gui.SetArchives(archives));
        }

        public void Initialize(IEnumerable<string> recycleFiles, IEnumerable<string> recycleDirs)
        {
            Post(() => gui.Initialize(recycleFiles, recycleDirs));
        }

        public void FailInitialize(string message)
        {
            Post(() => gui.FailInitialize(message));
        }

        public void UpdateProgress(ulong current, ulong total)
        {
            Post(() => gui.UpdateProgress(current, total));
        }

        public void SetViewArchivedFilesLook(bool enabled)
        {
            Post(() => gui.SetViewArchivedFilesLook(enabled));
        }

        public void Enable()
        {
            Post(gui.Enable);
        }

        public void Disable()
        {
            Post(gui.Disable);
        }

        public void DownloadCompleted(string path, bool isFile)
        {
            Post(() => gui.DownloadCompleted(path, isFile));
        }
    }

    public class SingleFileRestoreGuiProxy : GuiProxy, ISingleFileRestoreGui
    {
        private readonly ISingleFileRestoreGui gui;

        public SingleFileRestoreGuiProxy(ISingleFileRestoreGui gui, Form dispatchForm) : base(dispatchForm)
        {
            this.gui = gui;
        }

        public void SetArchives(IEnumerable<ArchiveItem> archives)
        {
            Post(() => gui.SetArchives(archives));
        }

        public void ShowVersion(SingleFileVersion version)
        {
            Post(() => gui.ShowVersion(version));
        }

        public void FailInitialize(string message)
        {
            Post(() => gui.FailInitialize(message));
        }

        public void StartDownload()
        {
            Post(gui.StartDownload);
        }

        public void FinishDownload()
        {
            Post(gui.FinishDownload);
        }

        public void FailDownload(string message)
        {
            Post(() => gui.FailDownload(message));
        }

        public void UpdateProgress(TimeMachineProgress progress)
        {
            Post(() => gui.UpdateProgress(progress));
        }
    }
}
