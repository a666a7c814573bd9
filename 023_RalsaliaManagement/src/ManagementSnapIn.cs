/*
 * Acts as the MMC snap-in entry point. Construction hooks fatal-exception logging, installs the
 * client environment providers and creates the UI loader. Initialization starts logging, loads
 * icons, builds the root node and hands the tree to the loader, which also takes most server, tree
 * and persistence calls. Modal dialogs are coordinated through userWindowShown, systemDialogShown
 * and waitingForClosing. The wait helpers poll these once a second for up to three tries, so that
 * at most one user window and one message box are open at a time.
 */
using System;
using Management.ClientCommon;
using Management.ClientCommon.Views;
using Microsoft.ManagementConsole;
using Microsoft.ManagementConsole.Advanced;
using System.Reflection;
using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Management.Wpf;
using System.Security.Permissions;
using System.Windows.Controls;
using System.Resources;
using Ralsalia.Management.PresentationShell;
using System.Threading;
using System.Windows.Forms.Integration;
using Ralsalia.Management.ClientLogic;

using Ralsalia.Management.Common;
using System.Windows;
using Ralsalia.Management.Adapters;
using Management.ClientCommon.Windows;
using Ralsalia.Common.Exceptions;

namespace Ralsalia.Management
{
    [SnapInSettings("{CFAA3895-4B02-4431-A168-A6416013C3DD}",
        ConfigurationFile = @".\Ralsalia.Management.dll.config")]
    [SnapInAbout("Ralsalia.Management.Resources.dll", ApplicationBaseRelative = true, DisplayNameId = 101, DescriptionId = 102, VendorId = 103, VersionId = 104, IconId = 105, LargeFolderBitmapId = 106, SmallFolderBitmapId = 106, SmallFolderSelectedBitmapId = 106, FolderBitmapsColorMask = 0x0000FF00)]
    public class ManagementSnapIn : SnapIn, IManagementSnapin, IManagementConsole
    {
		/// <summary>
		/// Static so the static unhandled-exception handler can log; that handler still checks it
		/// for null.
		/// </summary>
		private static readonly ILogger logger = LogFactory.GetLogger(typeof(ManagementSnapIn));
        private readonly IManagementUiLoader managementUiLoader;

        /// <summary>
        /// Maps icon resource names to their positions in the image lists. It is static, so it is
        /// filled once per process and shared by every snap-in instance.
        /// </summary>
        public static readonly Dictionary<string, int> iconsIndex = new Dictionary<string, int>();
        
        /// <summary>
        /// True while ShowSystemDialog has a message box open; its finally block resets it.
        /// </summary>
        private bool systemDialogShown;
        /// <summary>
        /// True while ShowDialog shows a WPF window; while set, ShowSystemDialog uses a WPF message
        /// box owned by that window.
        /// </summary>
        private bool userWindowShown;
        public ManagementSnapIn()
            : base()
        {
            // Registered first so exceptions raised by the rest of the setup are logged before the
            // process exits.
            SetUnexpectedExceptionHandler();
            ConfigurationChanged();
            // The provider and form factory are installed before the loader exists;
            // RolesViewContainer, for one, takes its control from ClientEnvironment.FormFactory.
            ClientEnvironment.SetProvider(new ClientEnvironmentProvider(), new MmcNodeTypeGenerator());
            ClientEnvironment.SetFormFactory(new FormFactory());
            this.managementUiLoader = new ManagementUiLoader(this);
            this.systemDialogShown = false;
            this.userWindowShown = false;
            this.waitingForClosing = false;
        }

        #region IManagementSnapin Members

        public IManagementApi ManagementApi(string serverIp)
        {
            return managementUiLoader.GetDeviceDomain(serverIp);
        }

        /// <summary>
        /// Tree lookups and connection status changes go to the loader's TreePresenter.
        /// </summary>
        public IManagementTreeNode GetNode(NodeType type, string serverIp)
        {
            return managementUiLoader.TreePresenter.GetNode(type, serverIp);
        }

        public void InitServer(string serverIp)
        {
            // Marks the snap-in as modified before the loader sets up the server.
            ConfigurationChanged();
            managementUiLoader.InitServer(serverIp);
        }

        public void SetServerConnectionStatus(string serverIp, ServerStatus status)
        {
            managementUiLoader.TreePresenter.SetServerConnectionStatus(serverIp, status);
        }

        #region IManagementConsole Members

        public void DoInvoke(Delegate action, object[] args)
        {
            // Invoke runs the delegate on the snap-in's thread and waits for it.
            // DoAsynchronousInvoke uses BeginInvoke and returns without waiting.
            Invoke(action, args);
        }

        public void DoInvoke(Delegate action)
        {
            Invoke(action);
        }

        public void DoAsynchronousInvoke(Delegate action)
        {
            BeginInvoke(action);
        }

        public void HandleLicenseFailure(object context)
        {
            managementUiLoader.HandleLicenseFailure(context);
        }

        #endregion

        public IManagementUiLoader Loader
        {
            get { return this.managementUiLoader; }
        }

        public IManagementTreeNode MirageRootNode
        {
            // Valid because GenerateRootNode stores an adapter in RootNode.
            get { return (MmcManagementTreeNodeAdapter)RootNode; }
        }

        /// <summary>
        /// Returns true only when the window closes with OK and false for any other result. Returns
        /// null when the wait times out, another wait is already running, or showing the window
        /// fails non-fatally.
        /// </summary>
        public bool? ShowDialog(IManagementWindow window)
        {
            if (WaitForWindowClosingUserWindow(3))
            {
                try
                {
                    userWindowShown = true;
                    // Kept in a field so message boxes requested while this window is open can use
                    // its Window as owner.
                    wpfModalWindow = new WpfModalWindow((Window)window);
                    // Blocks until the wrapped WPF window closes.
                    System.Windows.Forms.DialogResult result = Console.ShowDialog(wpfModalWindow);
                    return result.Equals(System.Windows.Forms.DialogResult.OK);
                }
                catch (Exception e)
                {
                    if (ExceptionUtils.IsExceptionFatal(e))
                    {
                        throw;
                    }
                    logger.Warn("Cannot show additional dialog or problem in window initialization", e);
                    return null;
                }
                finally
                {
                    // Clearing both here lets later dialogs proceed even after an exception.
                    userWindowShown = false;
                    wpfModalWindow = null;
                }
            }
            return null;
        }
        
        /// <summary>
        /// Set during a user-window wait. A second ShowDialog arriving meanwhile is refused at
        /// once, and system dialogs wait on it too.
        /// </summary>
        private bool waitingForClosing = false;
        private WpfModalWindow wpfModalWindow = null;
        
        /// <summary>
        /// Polls once a second while either dialog flag is set, for at most retries tries. With 3
        /// it gives up after about three seconds and returns false if a window is still open.
        /// </summary>
        private bool WaitForWindowClosingUserWindow(int retries)
        {
            if (waitingForClosing)
            {
                logger.Warn("Cannot show additional dialog - window in waiting stage");
                return false;
            }
            try
            {
                waitingForClosing = true;
                while ((retries > 0) && (systemDialogShown || userWindowShown))
                {
                    Thread.Sleep(1000);
                    logger.Warn("Wait 1 second for closing user or system window.");
                    retries--;
                }
                if (systemDialogShown || userWindowShown)
                {
                    logger.WarnFormat("Cannot show additional dialog - waited {0} seconds additional window is still open.", 
                        retries);
                    return false;
                }
                return true;
            }
            catch (Exception e)
            {
                if (ExceptionUtils.IsExceptionFatal(e))
                {
                    throw;
                }
                logger.Warn("Cannot show additional dialog - sleep failed", e);
                return false; //For safety reasons
            }
            finally
            {
                // Cleared on every exit path so a failed wait does not block later calls.
                waitingForClosing = false;
            }
        }

        #region Dialogs

        public void ShowErrorDialog(string message, string caption)
        {
            ShowSystemDialog(
                MessageBoxParameters(message, caption, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error, System.Windows.Forms.MessageBoxDefaultButton.Button1),
                () => System.Windows.MessageBox.Show(wpfModalWindow.Window, message, caption, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error));
            
        }

        public void ShowInfoDialog(string message, string caption)
        {
            ShowSystemDialog(
                MessageBoxParameters(message, caption, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information, System.Windows.Forms.MessageBoxDefaultButton.Button1),
                () => System.Windows.MessageBox.Show(wpfModalWindow.Window, message, caption, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information));
        }

        public bool ShowConfirmActionMessage(string msg, string caption)
        {
            bool? result = ShowSystemDialog(
                MessageBoxParameters(msg, caption, System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question, System.Windows.Forms.MessageBoxDefaultButton.Button2),
                () => System.Windows.MessageBox.Show(wpfModalWindow.Window, msg, caption, System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question));
            
            // Only an explicit Yes gives true; No, Cancel, a timed-out wait and a failure all give
            // false.
            return result.GetValueOrDefault() && result.HasValue;
        }

        public bool? ShowConfirmOrCancelActionMessage(string msg, string caption)
        {
            bool? result = ShowSystemDialog(
                MessageBoxParameters(msg, caption, System.Windows.Forms.MessageBoxButtons.YesNoCancel, System.Windows.Forms.MessageBoxIcon.Question, System.Windows.Forms.MessageBoxDefaultButton.Button3),
                () => System.Windows.MessageBox.Show(wpfModalWindow.Window, msg, caption, System.Windows.MessageBoxButton.YesNoCancel, System.Windows.MessageBoxImage.Question));
            
            // True for Yes, false for No or a timed-out wait, and null for Cancel or a non-fatal
            // failure.
            return result;
        }

        /// <summary>
        /// Returns false, not null, when the wait times out. In the WPF branch Cancel gives null
        /// and every other result than Yes gives false.
        /// </summary>
        private bool? ShowSystemDialog(MessageBoxParameters messageBoxParameters, Func<System.Windows.MessageBoxResult> showWpfMessageBox)
        {
            if (!WaitForWindowClosingSystemWindow(3))
            {
                return false;
            }
            // Set only after the wait succeeds, so a timed-out call leaves the other dialog's flag
            // untouched.
            systemDialogShown = true;
            try
            {
                // While a user window is open, the WPF box is owned by that window; otherwise the
                // MMC console shows the WinForms box.
                if (userWindowShown)
                {
                    System.Windows.MessageBoxResult boxResult = showWpfMessageBox();
                    if (boxResult.Equals(System.Windows.MessageBoxResult.Cancel))
                        return null;
                    return boxResult.Equals(System.Windows.MessageBoxResult.Yes);
                }
                else
                {
                    System.Windows.Forms.DialogResult result = Console.ShowDialog(messageBoxParameters);
                    // Yes maps to true and No to false. OK, Cancel and any other result fall
                    // through to null, so the error and info dialogs produce null.
                    if (result.Equals(System.Windows.Forms.DialogResult.Yes))
                        return true;
                    if (result.Equals(System.Windows.Forms.DialogResult.No))
                        return false;
                }
            }
            catch (Exception e)
            {
                if (ExceptionUtils.IsExceptionFatal(e))
                {
                    throw;
                }
                logger.Warn("Cannot show additional system or problem in window initialization", e);
            }
            finally
            {
                // Cleared whether the box closes normally or throws.
                systemDialogShown = false;
            }
            return null;
        }
        
        /// <summary>
        /// Unlike the user-window wait, this ignores userWindowShown, so a message box can open
        /// over a user window. A non-fatal exception while waiting is logged and still yields true.
        /// </summary>
        private bool WaitForWindowClosingSystemWindow(int retries)
        {
            try
            {
                while ((retries > 0) && (systemDialogShown || waitingForClosing))
                {
                    Thread.Sleep(1000);
                    logger.Warn("Wait 1s' for closing user or system window");
                    retries--;
                }
                if (systemDialogShown || waitingForClosing)
                {
                    logger.Warn("Cannot show additional system dialog - waited 3 seconds additional window is still open");
                    return false;
                }
            }
            catch (Exception e)
            {
                if (ExceptionUtils.IsExceptionFatal(e))
                {
                    throw;
                }
                logger.Warn("Cannot show additional system dialog - sleep failed", e);
            }
            return true;
        }

        /// <summary>
        /// Packs the WinForms message box settings used when no user window is open.
        /// </summary>
        private static MessageBoxParameters MessageBoxParameters(string message, string caption, System.Windows.Forms.MessageBoxButtons buttons, System.Windows.Forms.MessageBoxIcon icon, System.Windows.Forms.MessageBoxDefaultButton defaultButton)
        {
            return new MessageBoxParameters() { Text = message, Caption = caption, Buttons = buttons, Icon = icon, DefaultButton = defaultButton };
        }
        #endregion

        #endregion

        protected override void OnShutdown(AsyncStatus status)
        {
            base.OnShutdown(status);
            // The base shutdown runs first, then the loader is told.
            managementUiLoader.OnShutdown();
        }

        protected override void OnLoadCustomData(AsyncStatus status, byte[] persistenceData)
        {
            // The loader owns the persisted data: it reads the bytes MMC loaded from the console
            // file here and supplies the bytes to save below.
            managementUiLoader.OnLoadCustomData(persistenceData);
        }

        protected override byte[] OnSaveCustomData(SyncStatus status)
        {
            return managementUiLoader.OnSaveCustomData();
        }

        /// <summary>
        /// Logging is initialized before anything logs, and icons are loaded before the root node
        /// is built. The loader's InitRoot relies on the root node that GenerateRootNode creates.
        /// </summary>
        protected override void OnInitialize() 
        {
            base.OnInitialize();
            LogFactory.Init();
            PrintLogHeader();
            InitIconsList();
            this.InitializeBaseView();
            logger.InfoFormat("Started Management Snapin");
        }

        private void PrintLogHeader()
        {
            try
            {
                // A failure reading the version, machine name or domain is logged as a warning and
                // does not stop start-up.
                Version version = Assembly.GetExecutingAssembly().GetName().Version;
                logger.InfoFormat("Version: {0} Hostname: {1} Domain: {2}",
                    version, Environment.MachineName, Environment.UserDomainName);
            }
            catch (Exception e)
            {
                if (ExceptionUtils.IsExceptionFatal(e))
                {
                    throw;
                }
                logger.WarnFormat("PrintLogHeader failed: {0}", e.Message);
            }
        }
        
 
        /// <summary>
        /// Adds folder16 to the small list and folder32 to the large list, then adds every name in
        /// IconName.iconNames to both. If both lists start the same length, each named icon gets
        /// the same index in each. Starting from empty lists, folder16 takes small index 0 and the
        /// first named icon takes index 1. A non-fatal exception stops loading and is only logged.
        /// </summary>
        private void InitIconsList()
        {
            try
            {
                ResourceManager resourceToLoad =
                     new ResourceManager("Ralsalia.Management.ManagementResource",
                                         typeof(global::Ralsalia.Management.ManagementSnapIn).Assembly);
                System.Drawing.Icon icon = (System.Drawing.Icon)resourceToLoad.GetObject("folder16");
                SmallImages.Add(icon);

                icon = (System.Drawing.Icon)resourceToLoad.GetObject("folder32");
                LargeImages.Add(icon);

                // Only the first call in the process records indices. Later instances add the same
                // icons in the same order and reuse the stored indices, which also keeps
                // Dictionary.Add from throwing on duplicate keys.
                bool firstTime = false;
                if (iconsIndex.Count == 0)
                    firstTime = true;
                foreach (string name in IconName.iconNames)
                {                    
                    icon = (System.Drawing.Icon)resourceToLoad.GetObject(name);
                    SmallImages.Add(icon);
                    LargeImages.Add(icon);
                    if (firstTime)
                        iconsIndex.Add(name, SmallImages.Count - 1);
                }
            }
            catch (Exception e)
            {
                if (ExceptionUtils.IsExceptionFatal(e))
                {
                    throw;
                }
                logger.Info("Icons could not be loaded", e);
            }
        }

		private void InitializeBaseView()
		{
			this.GenerateRootNode();
            this.managementUiLoader.InitRoot();
		}


		private void GenerateRootNode()
		{
			// Passing false as the constructor's first argument keeps the root's expand icon
			// visible.
			this.RootNode = new MmcManagementTreeNodeAdapter(false, NodeType.Root);
			this.RootNode.DisplayName = ManagementStrings.EvtetoMirage();
            MessageViewDescription messageDescription =
                new MessageViewDescription();
            messageDescription.DisplayName = ManagementStrings.EvtetoMirage();
			// The root's only view is a message view rendered by MmcRootNodeViewAdapter, showing
			// the add-server explanation.
			messageDescription.ViewType = typeof(MmcRootNodeViewAdapter);
			messageDescription.BodyText = ManagementStrings.AddServerExplanation();
			messageDescription.IconId = MessageViewIcon.Information;
			this.RootNode.ViewDescriptions.Add(messageDescription);
			this.RootNode.ViewDescriptions.DefaultIndex = 0;
        }


        public IViewRequest GetViewRequestArgs(string serverIp)
        {
            // Looks up the server's view request in the loader's ViewRequest by IP.
            return managementUiLoader.ViewRequest[serverIp];
        }

        /// <summary>
        /// Demands ControlAppDomain permission before subscribing to the AppDomain event.
        /// </summary>
        [SecurityPermission(SecurityAction.Demand, Flags = SecurityPermissionFlag.ControlAppDomain)]
        private static void SetUnexpectedExceptionHandler()
        {
            AppDomain currentDomain = AppDomain.CurrentDomain;
            currentDomain.UnhandledException += UnexpectedExceptionHandler;
        }

        /// <summary>
        /// Logs the exception object, then ends the process with exit code 1, even when
        /// IsTerminating is false.
        /// </summary>
        private static void UnexpectedExceptionHandler(object sender, UnhandledExceptionEventArgs args)
        {
            if (logger != null)
            {
                string msg = string.Format("Unexpected exception caught (sender = {0}, ExceptionObject = {1}, IsTerminating = {2})",
                    sender, args.ExceptionObject, args.IsTerminating);
                logger.Fatal(msg, args.ExceptionObject as Exception);
            }
            Environment.Exit(1);
        }

        public void ConfigurationChanged()
        {
            // Setting IsModified tells MMC the snap-in has unsaved changes, so saving the console
            // calls OnSaveCustomData.
            IsModified = true;
        }

        
    }
}
