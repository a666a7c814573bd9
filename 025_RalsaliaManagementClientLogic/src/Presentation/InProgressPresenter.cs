#region

using Management.ClientCommon;
using Management.ClientCommon.Presenters;
using Management.ClientCommon.Windows;

#endregion

namespace Ralsalia.Management.ClientLogic.Presentation
{
    /// <summary>
    /// Provides an implementation for a presenter of a window that indicates that a procedure is in progress.
    /// </summary>
    public class InProgressPresenter : IInProgressPresenter
    {
        private readonly IInProgressWindow inProgressWindow;
        private readonly IManagementSnapin snapin;

        /// <summary>
        /// Initializes a new instance of the <see cref="InProgressPresenter"/> class with
        /// a specified <see cref="inProgressWindow"/> and an <see cref="snapin"/>.
        /// </summary>
        /// <param name="inProgressWindow">The window to present.</param>
        /// <param name="snapin">The snapin to which the window belongs to.</param>
        public InProgressPresenter(IInProgressWindow inProgressWindow, IManagementSnapin snapin)
        {
            this.inProgressWindow = inProgressWindow;
            this.snapin = snapin;
        }

        /// <summary>
        /// Shows this instance.
        /// </summary>
        public void Show()
        {
            // The window is shown through the snapin, not opened directly; whether this call
            // blocks depends on the snapin's ShowDialog.
            snapin.ShowDialog(inProgressWindow);
        }

        /// <summary>
        /// Hides this instance.
        /// </summary>
        public void Hide()
        {
            // Closes the window rather than hiding it, so Show is not expected to be called again
            // on the same window.
            inProgressWindow.Close();
        }

        /// <summary>
        /// Sets the title.
        /// </summary>
        public string Title
        {
            set { inProgressWindow.Title = value; }
        }
    }
}
