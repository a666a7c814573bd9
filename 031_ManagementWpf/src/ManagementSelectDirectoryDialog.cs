/*
 * Wraps one Windows Forms folder browser behind ISelectDirectoryDialog, so callers show it and
 * then read the chosen path.
 */
using System.Windows.Forms;
using Management.ClientCommon.Windows;

namespace Management.Wpf
{
    public class ManagementSelectDirectoryDialog : ISelectDirectoryDialog
    {
        private readonly FolderBrowserDialog directoryDialog;

        public ManagementSelectDirectoryDialog()
        {
            directoryDialog = new FolderBrowserDialog();
        }

        public DialogResult ShowDialog() {
            return directoryDialog.ShowDialog();
        }

        /// <summary>
        /// This comes straight from the wrapped dialog, so it is meaningful only after ShowDialog
        /// returns.
        /// </summary>
        public string SelectedPath { get { return directoryDialog.SelectedPath; } }
    }
}
