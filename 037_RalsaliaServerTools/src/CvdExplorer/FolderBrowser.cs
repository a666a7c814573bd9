/*
 * Wraps the shell folder-picker dialog (SHBrowseForFolder) behind a WinForms-style API. Callers
 * set the option properties, StartLocation, DescriptionText and, if they like, SelectedDir, then
 * call ShowDialog. ShowDialog resolves the start folder to a PIDL, fills a BrowseInfo, runs the
 * modal dialog and turns the returned PIDL into a path, which it stores back in SelectedDir. While
 * the dialog runs, BffCallback preselects SelectedDir, enables OK only for items that have a file
 * system path, and subclasses the dialog's edit box so that BffEditBoxClassProc handles Tab and
 * Enter typed there.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Permissions;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Ralsalia.Common.Win32Interop;

namespace Ralsalia.Server.Tools.CvdExplorer
{
    public class FolderBrowser
    {
        #region Construction

        /// <summary>
        /// <para>Constructs a folder browser.</para>
        /// </summary>

        public FolderBrowser()
        {
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// <para>Shows the folder browser dialog box with default owner.</para>
        /// </summary>

        public DialogResult ShowDialog()
        {
            // With a null owner, the overload below uses the currently active window as the owner.
            return ShowDialog(null);
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// <para>Gets or sets whether the tree view should include
        /// only file system directories.</para>
        /// </summary>

        public bool OnlyFilesystem
        {
            // Each boolean option is one bit in publicOptions. The getter tests that bit, and the
            // setter goes through SetOptionField. The bits are merged with privateOptions only
            // when ShowDialog builds the native flags.
            get { return (publicOptions & FsOnlyOption) != 0; }
            set { SetOptionField(FsOnlyOption, value); }
        }

        /// <summary>
        /// <para>Gets or sets whether to show a text box where the
        /// user can enter a location manually.</para>
        /// </summary>

        public bool ShowTextBox
        {
            get { return (publicOptions & ShowTextBoxOption) != 0; }
            set { SetOptionField(ShowTextBoxOption, value); }
        }

    
        /// <summary>
        /// <para>Gets or sets a value indicating whether the New Folder button
        /// appears in the folder browser dialog box.</para>
        /// </summary>

        public bool NoNewFolderButton
        {
            get { return (publicOptions & NoNewFolderButtonOption) != 0; }
            set { SetOptionField(NoNewFolderButtonOption, value); }
        }


        /// <summary>
        /// <para>Gets or sets where the tree view should start browsing from
        /// when the folder browser is first shown.</para>
        /// </summary>

        public FolderId StartLocation 
        {
            get { return startLocation;  }
            set
            {
                // Setting the start location demands UI permission for all windows. Under code
                // access security, a caller without it gets a SecurityException and the stored
                // value stays unchanged.
                new UIPermission(UIPermissionWindow.AllWindows).Demand();
                startLocation = value;
            }
        }

        /// <summary>
        /// <para>Gets or sets the path selected by the user.</para>
        /// </summary>

        public string SelectedDir
        {
            // SelectedDir is both input and output. It is the folder preselected when the dialog
            // initializes, and it is overwritten with the chosen path only when ShowDialog returns
            // OK.
            get { return selectedDir; }
            set { selectedDir = value; }
        }

        /// <summary>
        /// <para>Gets or sets descriptive text displayed in the folder browser
        /// dialog box above the tree view control.</para>
        /// </summary>

        public string DescriptionText
        {
            get { return descriptionText; }
            set { descriptionText = value; }
        } 

        #endregion

        #region Protected Methods
        /// <summary>
        /// <para>Shows the folder browser dialog box with specified owner.</para>
        /// </summary>
        /// <param name="owner">The window that owns this modal dialog.</param>
        /// <returns>A <see cref="System.Windows.Forms.DialogResult"/> of <see cref="System.Windows.Forms.DialogResult.OK"/>
        /// if the user clicked OK; otherwise, <see cref="System.Windows.Forms.DialogResult.Cancel"/>.</returns>
      
        public DialogResult ShowDialog(IWin32Window owner)
        {
            // The owner handle is used both for resolving the special folder and as the dialog's
            // parent window.
            var hWndOwner = owner != null ? owner.Handle : Win32.GetActiveWindow();
            IntPtr pidlRoot;
           
            // The returned HRESULT is ignored, so a zero PIDL is the only failure signal. In that
            // case the method returns Cancel without showing any dialog.
            Win32.Shell32.SHGetSpecialFolderLocation(hWndOwner, (int)startLocation, out pidlRoot);
            if (pidlRoot == IntPtr.Zero)
            {
                return DialogResult.Cancel;
            }

            // NewDialogStyleOption is the only private flag. It is always requested on top of the
            // caller's public flags and cannot be toggled through a property.
            var nativeOptions = publicOptions | privateOptions;
            if ((nativeOptions & privateOptions) != 0)
            {
                // Application.OleRequired initializes OLE on the calling thread and reports its
                // apartment state. On an MTA thread the private flags are stripped, so the dialog
                // is shown without the new dialog style.
                if (ApartmentState.MTA == Application.OleRequired())
                {
                    nativeOptions &= ~privateOptions;
                }
            }

            var pidlRetVal = IntPtr.Zero;
            try
            {
                var bffInfo = new Win32.Shell32.BrowseInfo();
                // The display-name buffer holds MaxPath characters of the platform character size,
                // for example 260 × 2 = 520 bytes on Unicode systems. It is freed right after the
                // dialog closes because the display name is never read.
                var pszDisplayName = Marshal.AllocHGlobal(MaxPath*Marshal.SystemDefaultCharSize);
                try
                {
                    bffInfo.pidlRoot = pidlRoot;
                    bffInfo.hwndOwner = hWndOwner;
                    bffInfo.pszDisplayName = pszDisplayName;
                    bffInfo.lpszTitle = descriptionText;
                    bffInfo.ulFlags = nativeOptions;
                    // BffCallback is an instance method, so during the dialog the callback reads
                    // this object's selectedDir.
                    bffInfo.lpfn = BffCallback;

                    pidlRetVal = Win32.Shell32.SHBrowseForFolder(ref bffInfo);
                }
                finally
                {
                    Marshal.FreeHGlobal(pszDisplayName);
                }
                
                // A zero PIDL from SHBrowseForFolder means the user dismissed the dialog without
                // choosing.
                if (pidlRetVal == IntPtr.Zero)
                {
                    return DialogResult.Cancel;
                }

                // SHGetPathFromIDList fails for items without a file system path. In that case the
                // method returns Cancel and SelectedDir keeps its previous value.
                var path = new StringBuilder(MaxPath);

                if (!Win32.Shell32.SHGetPathFromIDList(pidlRetVal, path))
                {
                    return DialogResult.Cancel;
                }

                this.selectedDir = path.ToString();
            }
            finally 
            {
                // This finally runs on every path once pidlRoot exists, including the early Cancel
                // returns. It releases both PIDLs through the shell task allocator; pidlRetVal is
                // freed only when the dialog actually returned one.
                var shellMalloc = GetShellMalloc();
                shellMalloc.Free(pidlRoot);
                if (pidlRetVal != IntPtr.Zero)
                {
                    shellMalloc.Free(pidlRetVal);
                }
            }
            
            // OK is reached only after selectedDir has been replaced with the chosen path.
            return DialogResult.OK;
        }

        /// <summary>
        /// The callback handles only the initialized and selection-changed notifications and
        /// returns 0 for every message.
        /// </summary>
        private int BffCallback(IntPtr hWnd, uint uMsg, IntPtr lParam, IntPtr lpData)
        {
            switch ((BffMessages)uMsg)
            {
                case BffMessages.Initialized:
                    {
                        // Sub-class the edit control

                        Win32.EnumChildWindows(hWnd, EnumChildProc, IntPtr.Zero);

                        // An empty or null SelectedDir means no preselection. Otherwise wParam 1
                        // tells the dialog that lParam is a path string rather than a PIDL. The
                        // unmanaged copy can be freed at once because SendMessage returns only
                        // after the dialog has processed it.
                        if (!string.IsNullOrEmpty(selectedDir))
                        {
                            var selectedPathPtr = Marshal.StringToHGlobalAuto(selectedDir);

                            try
                            {
                                Win32.SendMessage(hWnd, (uint)BffMessages.SetSelection, new IntPtr(1), selectedPathPtr);
                            }
                            finally
                            {
                                Marshal.FreeHGlobal(selectedPathPtr);
                            }
                        }

                        break;
                    }
                case BffMessages.SelChanged:
                    {
                        // For this notification, lParam carries the PIDL of the newly selected
                        // item.
                        var selectedPidl = lParam;
                        if (selectedPidl != IntPtr.Zero)
                        {
                            var selectedItemPath = new StringBuilder(260 * Marshal.SystemDefaultCharSize);
                            var pathWasRetrieved = Win32.Shell32.SHGetPathFromIDList(selectedPidl, selectedItemPath);
                            // OK is enabled only when the selected item resolves to a file system
                            // path. A folder on disk enables it; a virtual shell item disables it.
                            Win32.SendMessage(hWnd, (uint)BffMessages.EnableOk, IntPtr.Zero, new IntPtr(pathWasRetrieved ? 1 : 0));
                        }
                        break;
                    }
            }

            return 0;
        }

        /// <summary>
        /// This is the subclass procedure that EnumChildProc installs on the dialog's edit box. Tab
        /// and Enter are handled here and return 0; every other message falls through to
        /// DefSubclassProc.
        /// </summary>
        private static int BffEditBoxClassProc(IntPtr hWnd, uint uMsg, IntPtr wParam, IntPtr lParam, IntPtr uIdSubclass, uint dwRefData)
        {
            switch ((BffEditMessages)uMsg)
            {
                #region Process keys pressed on "edit-text" window

                case BffEditMessages.GetDlgCode:
                    // Asking for all keys makes Tab and Enter reach this procedure instead of
                    // being consumed by dialog navigation.
                    return DlgcWantAllKeys;
                case BffEditMessages.KeyDown:
                    {
                        var param = wParam.ToInt64();
                        switch ((int)param)
                        {
                            case 0x09:
                                {
                                    // Tab Keydown

                                    var shiftKeyState = Win32.GetKeyState((int)VirtualKeys.Shift) & KeyDownMask;
                                    // GetKeyState sets the high bit while the key is held, so
                                    // shiftKeyState is 0x8000 with Shift down and 0 otherwise.
                                    // That value is posted to the parent dialog as the wParam of
                                    // ExitDialog.
                                    Win32.PostMessage(Win32.GetParent(hWnd), (uint)Win32.DialogBoxMessages.ExitDialog, new IntPtr(shiftKeyState), IntPtr.Zero);
                                    return 0;
                                }
                            // Enter copies the edit text (at most MaxPath characters) into an
                            // unmanaged buffer, asks the parent dialog to select that path (wParam
                            // 1 means a string), then posts ExitDialog with Int32.MaxValue. The
                            // buffer can be freed in finally because both SendMessage calls are
                            // synchronous and the posted message carries no pointer.
                            case 0x0D:
                                {
                                    var pszDisplayName = Marshal.AllocHGlobal(MaxPath * Marshal.SystemDefaultCharSize);
                                    try
                                    {
                                        var hWndParent = Win32.GetParent(hWnd);
                                        Win32.SendMessage(hWnd, (uint)WindowsMessages.GETTEXT, new IntPtr(MaxPath), pszDisplayName);
                                        Win32.SendMessage(hWndParent, (uint)BffMessages.SetSelection, new IntPtr(1), pszDisplayName);
                                        Win32.PostMessage(hWndParent, (uint)Win32.DialogBoxMessages.ExitDialog, new IntPtr(Int32.MaxValue), IntPtr.Zero);
                                    }
                                    finally
                                    {
                                        Marshal.FreeHGlobal(pszDisplayName);
                                    }
                                    // Returning 0 keeps the Enter key away from the default edit
                                    // processing.
                                    return 0;
                                }
                        }
                        // Keys other than Tab and Enter break out and go to the default subclass
                        // procedure.
                        break;
                    }
                #endregion
            }
            return Win32.DefSubclassProc(hWnd, uMsg, wParam, lParam);
        } 

        #endregion

        #region Private Methods

        /// <summary>
        /// Callback for EnumChildWindows. It subclasses the first child whose control ID equals
        /// EditBoxId and returns false to stop the enumeration; other children return true to
        /// continue. Exceptions are swallowed and enumeration continues, so nothing is thrown back
        /// through the native callback.
        /// </summary>
        private static bool EnumChildProc(IntPtr hWnd, IntPtr lParam)
        {
            try
            {
                var procId = Win32.GetDlgCtrlID(hWnd);
                if (procId == EditBoxId)
                {
                    // Sub-class editbox

                    Win32.SetWindowSubclass(hWnd, editBoxSubclassProc, 0, 0);
                    return false;
                }

                return true;
            }
            catch (Exception)
            {
                return true;
            }
        }

        /// <summary>
        /// The HRESULT from SHGetMalloc is ignored. The allocator returned here is the one
        /// ShowDialog uses to free PIDLs handed out by the shell.
        /// </summary>
        private static Win32.IMalloc GetShellMalloc()
        {
            Win32.IMalloc shellMalloc;
            Win32.Shell32.SHGetMalloc(out shellMalloc);
            return shellMalloc;
        }

        /// <summary>
        /// Sets or clears the mask bits in publicOptions. For example, publicOptions 0x0211 with
        /// mask 0x0010 turned off becomes 0x0201.
        /// </summary>
        private void SetOptionField(int mask, bool turnOn)
        {
            if (turnOn)
            {
                publicOptions |= mask;
            }
            else
            {
                publicOptions &= ~(mask);
            }
        } 
        #endregion


        #region Enumerations
        /// <summary>
        /// <para>Enumerates special folders.</para>
        /// </summary>

        public enum FolderId
        {
            /// <summary>
            /// Each value is cast to int and passed unchanged as the special-folder ID to
            /// SHGetSpecialFolderLocation.
            /// </summary>
            Desktop = 0,
            Printers = 4,
            MyDocuments = 5,
            Favorites = 6,
            Recent = 8,
            SendTo = 9,
            StartMenu = 11,
            MyComputer = 17,
            NetworkNeighborhood = 18,
            Templates = 21,
            MyPictures = 39,
            NetAndDialUpConnections = 49,
        } 
        #endregion


        #region Fields
        /// <summary>
        /// Matches the Windows MAX_PATH limit and sizes every path buffer in this class.
        /// </summary>
        private const int MaxPath = 260;

        /// <summary>
        /// The control ID that EnumChildProc compares against to find the dialog's edit box.
        /// </summary>
        private const int EditBoxId = 0x3744;

        /// <summary>
        /// The option constants are bits of BrowseInfo.ulFlags; publicOptions and privateOptions
        /// are OR-ed from them.
        /// </summary>
        private const int FsOnlyOption = 0x0001;

        private const int ShowTextBoxOption = 0x0010;

        private const int NewDialogStyleOption = 0x0040;

        private const int NoNewFolderButtonOption = 0x0200;

        /// <summary>
        /// The value the edit box returns for the get-dialog-code message, requesting every key.
        /// </summary>
        private const int DlgcWantAllKeys = 0x0004;

        /// <summary>
        /// The high bit of GetKeyState's result, which is set while the key is down.
        /// </summary>
        private const int KeyDownMask = 0x8000;

        /// <summary>
        /// Flags that ShowDialog always adds unless the thread is MTA; no property exposes them.
        /// </summary>
        private const int privateOptions = NewDialogStyleOption;

        /// <summary>
        /// The edit box's subclass procedure, held here so that the delegate stays alive while the
        /// native subclass calls it.
        /// </summary>
        private static readonly Win32.SubclassProc editBoxSubclassProc = BffEditBoxClassProc;

        /// <summary>
        /// Defaults to a text box, file system folders only and no New Folder button, which
        /// together give 0x0211.
        /// </summary>
        private int publicOptions = ShowTextBoxOption | FsOnlyOption | NoNewFolderButtonOption;

        /// <summary>
        /// Left unset, this is the enum's zero value, Desktop, so browsing starts at the desktop.
        /// </summary>
        private FolderId startLocation;


        private string descriptionText = "Please select a folder below: ";

        /// <summary>
        /// An empty string makes BffCallback skip preselection.
        /// </summary>
        private string selectedDir = string.Empty;

        #endregion
    }
}
