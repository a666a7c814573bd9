/*
 * Receives Windows messages on a hidden window and passes them to application services reached
 * through T.Self. WndProc forwards every message to the static WindowProcedure, which takes the
 * base window procedure as a delegate so that any caller can supply the fallback. WM_COPYDATA
 * carries a command code and a UTF-16 path. The custom WM_APP messages run recycle-bin work on a
 * shell library or open the tray menu. Session-end messages decide, partly from a registry key,
 * whether Windows may end the session, and all other messages go to the base procedure.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;
using System.Security.Principal;
using System.Windows.Forms;
using System.Collections.Generic;
using Microsoft.Win32;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Desktop.Notification
{
	public class DispatchForm : Form
	{		
		/// <summary>
		/// Holds the high bit, built to match the pointer size: on 64-bit it is the positive long
		/// 0x80000000, and on 32-bit the unchecked cast gives -2147483648, so the bit pattern is
		/// the same. IsLogOff compares the whole lParam with this value, so only an exact match
		/// counts.
		/// </summary>
		public static readonly IntPtr ENDSESSION_LOGOFF = new IntPtr(IntPtr.Size == 8 ? 0x80000000L : unchecked((int)0x80000000));

		public const int WM_COPYDATA = 0x004A;
		public const int WM_APP = 0x8000;
		public const int WM_RECYCLEBIN_DOCUMENTS_LIBRARY = WM_APP + 1;
		public const int WM_RECYCLEBIN_VIDEOS_LIBRARY = WM_APP + 2;
		public const int WM_RECYCLEBIN_MUSIC_LIBRARY = WM_APP + 3;
		public const int WM_RECYCLEBIN_PICTURES_LIBRARY = WM_APP + 4;
		public const int WM_OPEN_TRAY_MENU = WM_APP + 5;
        public const int WM_QUERYENDSESSION = 0x0011;
        public const int WM_ENDSESSION = 0x0016;

		/// <summary>
		/// These codes are compared with dwData in HandleCopyData; note that 1, not 2, selects the
		/// recycle-bin command.
		/// </summary>
		public const int MIRAGE_COPYDATA_SINGLE_FILE_RESTORE_COMMAND = 0;
		public const int MIRAGE_COPYDATA_SINGLE_DIRECTORY_RESTORE_COMMAND = 2;
		public const int MIRAGE_COPYDATA_SPECIFIC_RECYCLE_BIN_COMMAND = 1;

		private static readonly ILogger logger = LogFactory.GetLogger(typeof(DispatchForm));

		private System.ComponentModel.IContainer components;

		public delegate void WndProcFunc(ref Message m);

		public struct COPYDATASTRUCT
		{
			public IntPtr dwData;
			public int cbData;
			public IntPtr lpData;
		}

		/// <summary>
		/// Show creates the window handle so that messages can arrive; setting Visible to false
		/// right after keeps the off-screen, minimized window out of sight.
		/// </summary>
		public DispatchForm()
		{
			InitializeComponent();
			Text = "RalsaliaDispatchForm";
			Show();
			Visible = false;
		}

		private static bool IsXp()
		{
			return T.Self.GetOsVersion().Version.Major == 5;
		}

		protected override void WndProc(ref Message m)
		{
			WindowProcedure(ref m, base.WndProc);
		}

		/// <summary>
		/// Each handled case returns without calling baseWndProc, except WM_ENDSESSION, which runs
		/// its handler first and then still passes the message on.
		/// </summary>
		public static void WindowProcedure(ref Message m, WndProcFunc baseWndProc)
		{
			switch (m.Msg)
			{
				case WM_COPYDATA:
					HandleCopyData(ref m);
					return;
				case WM_RECYCLEBIN_DOCUMENTS_LIBRARY:
				case WM_RECYCLEBIN_VIDEOS_LIBRARY:
				case WM_RECYCLEBIN_MUSIC_LIBRARY:
				case WM_RECYCLEBIN_PICTURES_LIBRARY:
					HandleLibraryRecycleBin(ref m, MessageToFolderType(m.Msg));
					return;
				case WM_OPEN_TRAY_MENU:
					HandleOpenTrayMenu();
					return;
                case WM_ENDSESSION:
                    HandleEndSession(ref m);
                    baseWndProc(ref m);
                    return;
                case WM_QUERYENDSESSION:
                    HandleQueryEndSession(ref m);
                    return;
				default:
					baseWndProc(ref m);
					return;
			}
		}

		/// <summary>
		/// Only the four library messages reach this method; any other value throws.
		/// </summary>
		private static UserProfile.ShellFolderType MessageToFolderType(int m)
		{
			switch (m)
			{
				case WM_RECYCLEBIN_DOCUMENTS_LIBRARY:
					return UserProfile.ShellFolderType.Documents;
				case WM_RECYCLEBIN_PICTURES_LIBRARY:
					return UserProfile.ShellFolderType.Pictures;
				case WM_RECYCLEBIN_MUSIC_LIBRARY:
					return UserProfile.ShellFolderType.Music;
				case WM_RECYCLEBIN_VIDEOS_LIBRARY:
					return UserProfile.ShellFolderType.Videos;
				default:
					throw new NotImplementedException(string.Format("Unknown type {0}", m));
			}
		}

		private static void HandleOpenTrayMenu()
		{
			T.Self.GetNotifyGui().ShowMenu();
		}

		/// <summary>
		/// Collects the shell paths of the given library into an array for the recycle-bin logic,
		/// then sets Result to 1 to report the message as handled.
		/// </summary>
		private static void HandleLibraryRecycleBin(ref Message m, UserProfile.ShellFolderType folderType)
		{
			var userProfile = T.Self.GetUserProfile();
			var documents = new List<string>(userProfile.GetShellPaths(folderType));
			T.Self.GetRecycleBinLogic().Go(documents.ToArray());
			m.Result = (IntPtr)1;
		}

        private static void HandleEndSession(ref Message m)
        {
            // A nonzero WParam means the session really is ending; pending I/O is cancelled only
            // when the OS major version is 5.
            if (m.WParam != IntPtr.Zero && IsXp())
            {
                T.Self.GetTellerLogic().CancelPendingIo();
            }
        }

		private static void HandleCopyData(ref Message m)
		{
			// The sender's data block is read through lParam, and an empty or negative size
			// returns at once, leaving Result unset.
			COPYDATASTRUCT lParam = (COPYDATASTRUCT)Marshal.PtrToStructure(m.LParam, typeof(COPYDATASTRUCT));
			if (lParam.cbData <= 0)
			{
				return;
			}

			byte[] bytes = new byte[lParam.cbData];
			Marshal.Copy(lParam.lpData, bytes, 0, bytes.Length);
			// The bytes are decoded as UTF-16LE, so for example cbData 10 yields five characters.
			string pathPassed = Encoding.Unicode.GetString(bytes);

			// On 64-bit, ToInt32 throws OverflowException if dwData is outside the int range.
			int command = lParam.dwData.ToInt32();

            HandleCopyData(command, pathPassed);
			m.Result = (IntPtr)1;
		}

		/// <summary>
		/// An unrecognised command does nothing, but the caller still sets Result to 1.
		/// </summary>
		private static void HandleCopyData(int command, string pathPassed)
		{
			switch (command)
			{
				case MIRAGE_COPYDATA_SINGLE_FILE_RESTORE_COMMAND:
					SingleFileRestore(pathPassed, true);
					break;
				case MIRAGE_COPYDATA_SINGLE_DIRECTORY_RESTORE_COMMAND:
					SingleFileRestore(pathPassed, false);
					break;
				case MIRAGE_COPYDATA_SPECIFIC_RECYCLE_BIN_COMMAND:
					T.Self.GetRecycleBinLogic().Go(new string[] { pathPassed });
					break;
			}
		}

	    /// <summary>
	    /// Result 1 lets the session end and 0 blocks it; blocking also shows the boot-block
	    /// display, and allowing hides it.
	    /// </summary>
	    private static void HandleQueryEndSession(ref Message m)
	    {
	        logger.Trace("HandleQueryEndSession");

            if (T.Self.AlwaysAllowShutdown() || IsLogOff(ref m) || NoBootBlock())
	        {
	            T.Self.HideBootBlock();
	            m.Result = (IntPtr)1;
	            return;
	        }

            T.Self.DisplayBootBlock();
	        m.Result = (IntPtr)0;
	        logger.Info("Blocking boot");
	    }

	    /// <summary>
	    /// Returns true when the key is missing or has no values; a single value name of any kind
	    /// is enough to block.
	    /// </summary>
	    private static bool NoBootBlock()
	    {
	        using (var bootBlockRegKey = T.Self.OpenSubKey(Registry.LocalMachine, "SOFTWARE\\Ralsalia\\Mirage Desktop Service\\BootBlock", false))
	        {
	            if (bootBlockRegKey == null)
	            {
                    logger.Trace("No BootBlock Key, not blocking");
	                return true;
	            }

	            string[] valueKeys = bootBlockRegKey.GetValueNames();
	            if (valueKeys.Length != 0)
	            {
                    logger.InfoFormat("BootBlock values {0}", string.Join(", ", valueKeys));
	                return false;
	            }
	        }
	        return true;
	    }

        private static bool IsLogOff(ref Message m)
        {
            return m.LParam == ENDSESSION_LOGOFF;
        }

		private static void SingleFileRestore(string pathPassed, bool isFile)
		{
            T.Self.CreateSingleFileRestoreLogic(pathPassed, isFile, null, null);
		}

		/// <summary>
		/// Disposes the designer container only on an explicit Dispose, then lets the base form
		/// free the window.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			SuspendLayout();
			AutoScaleDimensions = new SizeF(6F, 13F);
			AutoScaleMode = AutoScaleMode.Font;
			ClientSize = new Size(0, 0);
			FormBorderStyle = FormBorderStyle.FixedToolWindow;
			MaximizeBox = false;
			MinimizeBox = false;
			Name = "DispatchForm";
			ShowIcon = false;
			ShowInTaskbar = false;
			Text = "DispatchForm";
			TopMost = true;
			WindowState = FormWindowState.Minimized;
			Left = -200;
			Top = -200;
			ResumeLayout(false);
		}
	}
}
