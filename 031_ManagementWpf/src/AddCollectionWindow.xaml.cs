/*
 * A WPF dialog that creates a collection when constructed with null and edits that collection
 * otherwise; the choice sets the window title, the description text and whether the type selector
 * shows. The constructor stores the collection and copies its name and description into the text
 * boxes. OnApplyTemplate then takes the OK button from the applied template, wires its click and
 * sets whether it is enabled from the trimmed name. On OK, a dynamic or existing collection must
 * first pass CvdListControl.ApplyFilters(false). Only then are OnCommit subscribers called with
 * the window, and they read the values back through its properties.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Management.ClientCommon;
using Management.ClientCommon.Windows;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;

namespace Management.Wpf
{
    public partial class AddCollectionWindow : Window, IAddCollectionWindow
    {
        /// <summary>
        /// Backing delegate for the OnCommit event; it stays null until a handler is added, which
        /// OkPressed checks.
        /// </summary>
        private Action<IAddCollectionWindow> onCommit;
        /// <summary>
        /// Found in the template only in OnApplyTemplate, so until then it is null and
        /// ValidateButtons does nothing.
        /// </summary>
        private Button OkButton;
        private CollectionInfo collection;

        public AddCollectionWindow(CollectionInfo collection)
        {
            InitializeComponent();
            CollectionNameText.Focus();
            CvdListControl.ShowFiltersCheckBox.IsChecked = true;

            InitCollection(collection);
        }

        /// <summary>
        /// A null col leaves create mode: default fields, list state left to the type radio
        /// buttons. An existing collection gets its fields filled, the list enabled and the type
        /// choice hidden.
        /// </summary>
        private void InitCollection(CollectionInfo col)
        {
            this.collection = col;

            if (collection == null) return;

            CollectionName = collection.Name;
            CollectionDescription = collection.Description;
            CollectionNameText.SelectAll();
            EnableList();
            TypeSelection.Visibility = Visibility.Collapsed;
        }

        public string ErrorMessage
        {
            set
            {
                MirageResourceDictionary.SetWarning(GetTemplateChild, value);
            }
        }

        public string CollectionName
        {
            get
            {
                return CollectionNameText.Text == null ? null : CollectionNameText.Text.Trim();
            }
            set
            {
                CollectionNameText.Text = value;
            }
        }

        public string CollectionDescription
        {
            get
            {
                return CollectionDescText.Text;
            }
            set
            {
                CollectionDescText.Text = value;
            }
        }

        /// <summary>
        /// When ApplyFilters returns false the method returns early and no handler runs. A static
        /// new collection skips the filter step entirely.
        /// </summary>
        private void OkPressed(object sender, RoutedEventArgs e)
        {
            if (DynamicCollection || collection != null)
            {
                bool applied = CvdListControl.ApplyFilters(false);
                if (!applied) return;
            }

            if (onCommit != null)
                onCommit(this);
        }

        private void CollectionNameText_TextChanged(object sender, TextChangedEventArgs e)
        {
            ValidateButtons();
        }

        public event Action<IAddCollectionWindow> OnCommit
        {
            add
            {
                onCommit += value;
            }
            remove
            {
                onCommit -= value;
            }
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // A null collection means create mode, matching InitCollection.
            if (collection == null)
            {
                Title = ManagementStrings.AddCollection();
                MirageResourceDictionary.SetWindowTitle(GetTemplateChild, ManagementStrings.AddCollection());
                MirageResourceDictionary.SetDescription(GetTemplateChild, ManagementStrings.CreateCvdCollection());
            }
            else
            {
                Title = ManagementStrings.Edit();
                MirageResourceDictionary.SetWindowTitle(GetTemplateChild, ManagementStrings.EditCollectionInfo());
                MirageResourceDictionary.SetDescription(GetTemplateChild, ManagementStrings.ChangeCollectionNameDescriptionOrFilter());
            }

            OkButton = MirageResourceDictionary.GetOkButton(GetTemplateChild);

            if (OkButton != null) OkButton.Click += OkPressed;
            // Run here because the button did not exist when the constructor filled the name.
            ValidateButtons();
        }

        private void ValidateButtons()
        {
            // Enabled only when the name has a non-space character; e.g. "  " trims to "" and the
            // button stays disabled.
            if (OkButton != null)
                OkButton.IsEnabled = CollectionName != null && CollectionName.Trim().Length > 0;
        }

        private void CollTypeChanged(object sender, RoutedEventArgs e)
        {
            // Guards calls that arrive before CvdListControl exists, such as a radio button event
            // raised while the XAML is still loading.
            if (CvdListControl == null)
            {
                return;
            }
            if (DynamicCollection)
            {
                EnableList();
            }
            else
            {
                DisableList();
            }
        }

        private void DisableList()
        {
            CvdListControl.IsEnabled = false;
            // The list is dimmed to 0.4 as well as disabled, so its off state is visible.
            CvdListControl.Opacity = 0.4;
        }

        private void EnableList()
        {
            CvdListControl.IsEnabled = true;
            CvdListControl.Opacity = 1;
        }

        public IDataListContainerControl CVDListControl
        {
            get { return CvdListControl; }
        }

        public bool DynamicCollection
        {
            get
            {
                // IsChecked is a nullable bool; null counts as not dynamic.
                return dynamicType.IsChecked.HasValue && dynamicType.IsChecked.Value;
            }
        }

        public CollectionId CollectionId
        {
            get
            {
                // Create mode has no id yet, so null is returned.
                if (collection == null) return null;
                return collection.CollectionId;
            }
        }
    }
}
