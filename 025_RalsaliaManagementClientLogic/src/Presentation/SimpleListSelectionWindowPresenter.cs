namespace Ralsalia.Management.ClientLogic.Presentation
{
    using System.Collections.Generic;
    using global::Management.ClientCommon;
    using global::Management.ClientCommon.Presenters;
    using global::Management.ClientCommon.Views;
    using global::Management.ClientCommon.Windows;

    /// <summary>
    /// A presenter for simple list windows that select a single object.
    /// </summary>
    /// <typeparam name="T">The type of the object selected.</typeparam>
    public class SimpleListSelectionWindowPresenter<T> : ISimpleListSelectionWindowPresenter<T> where T : class
    {
        /// <summary>
        /// The associated list view.
        /// </summary>
        protected readonly IListView<T> listView;

        /// <summary>
        /// The managed window.
        /// </summary>
        private readonly ISimpleListSelectionWindow window;

        /// <summary>
        /// The snapin.
        /// </summary>
        private readonly IManagementSnapin snapin;

        /// <summary>
        /// The presenter.
        /// </summary>
        private readonly IPresenter listPresenter;


        /// <summary>
        /// Initializes a new instance of the <see cref="SimpleListSelectionWindowPresenter{T}"/> class.
        /// </summary>
        /// <param name="listView">The list view.</param>
        /// <param name="window">The associated window.</param>
        /// <param name="snapin">The snapin.</param>
        /// <param name="listPresenter">The associated list presenter.</param>
        public SimpleListSelectionWindowPresenter(IListView<T> listView, ISimpleListSelectionWindow window, IManagementSnapin snapin, IPresenter listPresenter)
        {
            this.listView = listView;
            this.window = window;
            this.snapin = snapin;
            this.listPresenter = listPresenter;
            // Detached in Close; the OK button follows the current selection through this handler.
            this.listView.SelectionChanged += SelectionChanged;
        }

        /// <summary>
        /// Gets the selected object.
        /// </summary>
        /// <value>The selected object.</value>
        public T SelectedObject
        {
            get
            {
                IList<T> objects = this.listView.GetSelectedDomainObjects();
                // Only the first selected object counts; a null or empty selection, or a null
                // first entry, gives null.
                return objects != null && objects.Count > 0 && objects[0] != null ? objects[0] : null;
            }
        }

        /// <summary>
        /// Shows the dialog, either as a modal dialog or a regular dialog.
        /// </summary>
        /// <returns>true when the dialog was closed successfully, false otherwise.</returns>
        public bool ShowDialog()
        {
            // A window with an owner shows itself as a dialog; otherwise the snapin shows it.
            bool? result = this.window.HasOwner ? this.window.ShowDialog() : this.snapin.ShowDialog(this.window);
            // A null result counts as not accepted, so only an explicit true returns true.
            return result.GetValueOrDefault() && result.HasValue;
        }

        /// <summary>
        /// Closes the presenter and views that wish to be closed with it.
        /// </summary>
        public void Close()
        {
            this.listView.SelectionChanged -= SelectionChanged;
            // The list presenter is closed together with this window presenter.
            this.listPresenter.Close();
        }

        /// <summary>
        /// Sets the description for the selection.
        /// </summary>
        /// <param name="description">The description.</param>
        public void SetDescription(string description)
        {
            this.window.Description = description;
        }

        /// <summary>
        /// Handles selection for a view.
        /// </summary>
        private void SelectionChanged(IListView<T> source)
        {
            // OK is enabled only while a non-null object is selected.
            this.window.OkEnable = this.SelectedObject != null;
        }

    }
}
