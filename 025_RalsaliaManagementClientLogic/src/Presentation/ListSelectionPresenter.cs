/*
 * Presents a list view as a single-choice picker. It reads the current selection from the view,
 * reports validity from the selection control, and re-raises the control's selection events to its
 * own subscribers. Closing it also closes the presenter that drives the list.
 */
using System;
using System.Collections.Generic;
using Management.ClientCommon;
using Management.ClientCommon.Controls;
using Management.ClientCommon.Presenters;
using Management.ClientCommon.Views;

namespace Ralsalia.Management.ClientLogic.Presentation
{
    public class ListSelectionPresenter<T> : AbstractPresenter, IListSelectionPresenter<T> where T : class
    {
        private readonly IListView<T> listView;
        private readonly IListSelectionControl listSelectionControl;
        private readonly IPresenter listPresenter;

        public ListSelectionPresenter(IListView<T> listView, IListSelectionControl listSelectionControl,
            IManagementSnapin snapin, IPresenter listPresenter, string serverIP)
            : base(serverIP, snapin)
        {
            this.listView = listView;
            this.listSelectionControl = listSelectionControl;
            this.listPresenter = listPresenter;
            listSelectionControl.SelectionChanged += OnSelectionChanged;
        }

        public T SelectedObject
        {
            get
            {
                // Only the first selected item counts; a null or empty selection yields null,
                // which the class constraint on T allows.
                IList<T> list = listView.GetSelectedDomainObjects();
                if (list == null || list.Count == 0)
                {
                    return null;
                }
                return list[0];
            }
        }

        public event Action SelectionChanged;

        /// <summary>
        /// Validity comes straight from the selection control; the list view plays no part in it.
        /// </summary>
        public bool IsValidState
        {
            get { return listSelectionControl.IsValidState; }
        }

        public override void Close()
        {
            listPresenter.Close();
            base.Close();
        }

        public IListView<T> ListView
        {
            get { return listView; }
        }

        private void OnSelectionChanged()
        {
            // The null check keeps a selection change with no subscribers from throwing.
            if (SelectionChanged != null)
            {
                SelectionChanged();
            }
        }
    }
}
