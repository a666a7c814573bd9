/*
 * A WPF user control that lists collections with multi-selection and passes its Add and Remove
 * button clicks on to subscribers. SetCurrentCollections binds the list to a caller's list. Remove
 * copies the current selection into a new list and hands it to the removeCollection handlers. Add
 * raises a parameterless event. Manage switches both buttons on or off together, and
 * AllCollectionsControl exposes a child control declared in the XAML.
 */
namespace Management.Wpf
{
    #region Using Directives

    using System;
    using System.Collections.Generic;
    using System.Windows;
    using System.Windows.Controls;

    using Management.ClientCommon;
    using Management.ClientCommon.Controls;

    using Ralsalia.Management.Common;

    #endregion

    public partial class CollectionControl : UserControl, ICollectionControl
    {
        /// <summary>
        /// Private backing delegate; the public event forwards add and remove to it so the click
        /// handlers can invoke it directly.
        /// </summary>
        private event Action<IList<CollectionInfo>> removeCollection;

        public event Action<IList<CollectionInfo>> RemoveCollection
        {
            add
            {
                removeCollection += value;
            }

            remove
            {
                removeCollection -= value;
            }
        }

        private event Action addCollection;

        public event Action AddCollection
        {
            add
            {
                addCollection += value;
            }

            remove
            {
                addCollection -= value;
            }
        }

        public CollectionControl()
        {
            this.InitializeComponent();
            // Extended selection lets the user pick several collections with Shift or Ctrl, so one
            // Remove click can pass more than one item.
            this.collectionList.SelectionMode = SelectionMode.Extended;
        }

        public void SetCurrentCollections(IList<CollectionInfo> collections)
        {
            // The list is bound as given, so the control shows the caller's list rather than a
            // copy of it.
            this.collectionList.ItemsSource = collections;
        }

        public IList<CollectionInfo> GetSelectedCurrentCollections()
        {
            // A fresh list is built on each call, so the result is empty rather than null when
            // nothing is selected.
            IList<CollectionInfo> collections = new List<CollectionInfo>();
            if (this.collectionList.SelectedItems == null)
            {
                return collections;
            }

            // Each selected item is cast to CollectionInfo, so an item of another type throws
            // InvalidCastException.
            foreach (CollectionInfo collection in this.collectionList.SelectedItems)
            {
                collections.Add(collection);
            }

            return collections;
        }

        private void Remove_Button_Click(
            object sender, 
            RoutedEventArgs e)
        {
            // The null check skips the call when no handler is subscribed; handlers get a snapshot
            // that later selection changes don't alter.
            if (this.removeCollection != null)
            {
                this.removeCollection(this.GetSelectedCurrentCollections());
            }
        }

        private void Add_Button_Click(
            object sender, 
            RoutedEventArgs e)
        {
            if (this.addCollection != null)
            {
                this.addCollection();
            }
        }

        /// <summary>
        /// Write-only; false disables both buttons, leaving the list view-only.
        /// </summary>
        public bool Manage
        {
            set
            {
                this.AddButton.IsEnabled = value;
                this.RemoveButton.IsEnabled = value;
            }
        }

        public IDataListContainerControl AllCollectionsControl
        {
            get
            {
                return this.allCollectionsControl;
            }
        }
    }
}
