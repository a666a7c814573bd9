using System.IO;
using System.Windows.Forms;
using Management.ClientCommon.Windows;

namespace Management.Wpf
{
    /// <summary>
    /// A dialog wrapper for file selection
    /// </summary>
    public class ManagementOpenFileDialog : IOpenFileDialog {
        /// <summary>
        /// One dialog instance per wrapper, so Multiselect and the last selection stay in place
        /// between calls.
        /// </summary>
        private readonly OpenFileDialog fileDialog;

        /// <summary>
        /// Constructor
        /// </summary>
        public ManagementOpenFileDialog()
        {
            this.fileDialog = new OpenFileDialog();
        }

        /// <summary>
        /// Allows selecting several files
        /// </summary>
        public bool Multiselect {
            get { return fileDialog.Multiselect; }
            set { fileDialog.Multiselect = value; }
        }

        /// <summary>
        /// Open the first selected file
        /// </summary>
        /// <returns></returns>
        public Stream OpenFile()
        {
            // Only valid after ShowDialog returned with a file chosen; with several files selected
            // it opens the first.
            return fileDialog.OpenFile();
        }

        /// <summary>
        /// Show the dialog
        /// </summary>
        /// <returns>Cancel = File not selected</returns>
        public DialogResult ShowDialog() {
            return fileDialog.ShowDialog();
        }
    }
}
