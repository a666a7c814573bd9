// Stand-in for the MMC 3.0 snap-in framework (Microsoft.ManagementConsole), the host program that
// loads a snap-in into mmc.exe; it cannot be had. This plain replacement holds only the members the
// snap-in calls, so that its code compiles and a test can drive it the way the console would: the
// protected On... callbacks are reached through the public Raise... members, and Invoke runs the
// delegate on the calling thread.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.ManagementConsole.Advanced;

namespace Microsoft.ManagementConsole
{
    public class AsyncStatus { }

    public class SyncStatus { }

    public class SnapIn
    {
        private ScopeNode rootNode;

        public SnapIn()
        {
            SmallImages = new List<Icon>();
            LargeImages = new List<Icon>();
            Console = new ConsoleDialogHost();
        }

        public ScopeNode RootNode
        {
            get { return rootNode; }
            set { rootNode = value; value.SnapIn = this; }
        }

        public List<Icon> SmallImages { get; private set; }
        public List<Icon> LargeImages { get; private set; }
        public bool IsModified { get; set; }
        public ConsoleDialogHost Console { get; private set; }

        public object Invoke(Delegate method, params object[] args)
        {
            return method.DynamicInvoke(args);
        }

        public void BeginInvoke(Delegate method, params object[] args)
        {
            method.DynamicInvoke(args);
        }

        protected virtual void OnInitialize() { }
        protected virtual void OnShutdown(AsyncStatus status) { }
        protected virtual void OnLoadCustomData(AsyncStatus status, byte[] persistenceData) { }
        protected virtual byte[] OnSaveCustomData(SyncStatus status) { return null; }

        public void RaiseInitialize() { OnInitialize(); }
        public void RaiseShutdown() { OnShutdown(new AsyncStatus()); }
        public void RaiseLoadCustomData(byte[] data) { OnLoadCustomData(new AsyncStatus(), data); }
        public byte[] RaiseSaveCustomData() { return OnSaveCustomData(new SyncStatus()); }
    }

    /// <summary>
    /// The console's dialog service. Without a console, a dialog is answered by ShowDialogHandler
    /// when a test sets it, and else gets Cancel.
    /// </summary>
    public class ConsoleDialogHost
    {
        public Func<object, DialogResult> ShowDialogHandler { get; set; }

        public DialogResult ShowDialog(CommonDialog dialog)
        {
            return ShowDialogHandler != null ? ShowDialogHandler(dialog) : DialogResult.Cancel;
        }

        public DialogResult ShowDialog(MessageBoxParameters parameters)
        {
            return ShowDialogHandler != null ? ShowDialogHandler(parameters) : DialogResult.Cancel;
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class SnapInSettingsAttribute : Attribute
    {
        public SnapInSettingsAttribute(string guid) { Guid = guid; }
        public string Guid { get; private set; }
        public string ConfigurationFile { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class SnapInAboutAttribute : Attribute
    {
        public SnapInAboutAttribute(string resourceModule) { ResourceModule = resourceModule; }
        public string ResourceModule { get; private set; }
        public bool ApplicationBaseRelative { get; set; }
        public int DisplayNameId { get; set; }
        public int DescriptionId { get; set; }
        public int VendorId { get; set; }
        public int VersionId { get; set; }
        public int IconId { get; set; }
        public int LargeFolderBitmapId { get; set; }
        public int SmallFolderBitmapId { get; set; }
        public int SmallFolderSelectedBitmapId { get; set; }
        public int FolderBitmapsColorMask { get; set; }
    }

    [RunInstaller(false)]
    public class SnapInInstaller : Installer { }
}

namespace Microsoft.ManagementConsole.Advanced
{
    public class MessageBoxParameters
    {
        public string Text { get; set; }
        public string Caption { get; set; }
        public MessageBoxButtons Buttons { get; set; }
        public MessageBoxIcon Icon { get; set; }
        public MessageBoxDefaultButton DefaultButton { get; set; }
    }
}
