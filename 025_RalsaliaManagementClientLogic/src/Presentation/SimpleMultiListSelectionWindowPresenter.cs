namespace Ralsalia.Management.ClientLogic.Presentation
{
    using System.Collections.Generic;
    using global::Management.ClientCommon;
    using global::Management.ClientCommon.Presenters;
    using global::Management.ClientCommon.Views;
    using global::Management.ClientCommon.Windows;

    /// <summary>
    /// A presenter for simple list windows that can select multiple objects.
    /// </summary>
    /// <typeparam name="T">The type of the objects that will be selected.</typeparam>
    public class SimpleMultiListSelectionWindowPresenter<T> : SimpleListSelectionWindowPresenter<T>, ISimpleMultiListSelectionWindowPresenter<T> where T : class
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SimpleMultiListSelectionWindowPresenter{T}"/> class.
        /// </summary>
        /// <param name="listView">The list view.</param>
        /// <param name="window">The window.</param>
        /// <param name="snapin">The management snapin.</param>
        /// <param name="presenter">The associated list presenter.</param>
        public SimpleMultiListSelectionWindowPresenter(IListView<T> listView, ISimpleListSelectionWindow window, IManagementSnapin snapin, IPresenter presenter)
            : base(listView, window, snapin, presenter)
        {
        }

        /// <summary>
        /// Gets the selected objects.
        /// </summary>
        /// <value>The selected objects.</value>
        public IList<T> SelectedObjects 
        {
            get
            {
                IList<T> objects = this.listView.GetSelectedDomainObjects();
                // An empty selection comes back as null, not as an empty list, so callers must
                // check for null.
                return objects != null && objects.Count > 0 ? objects : null;
            }
        }
    }
}
