using System;
using System.Windows.Forms;

namespace Management.ClientCommon.Windows
{
    /// <summary>
    ///   Implies the contract between a window and the presenter
    /// associated to the following window. Presenter pattern.
    /// ISelectDirectoryDialog        
    /// </summary>
    public interface ISelectDirectoryDialog
    {
        /// <summary>
        /// Events to show the window. We need a special function because there are 3 possible outputs
        /// cancel, ok and error.
        /// </summary>
        /// <returns></returns>
        DialogResult ShowDialog();

        /// <summary>
        /// Gets the selected path as a String.
        /// </summary>
        String SelectedPath
        {
            // Read this only after ShowDialog returns; its value is meaningful when the result
            // reports success.
            get;
        }

    }

}
