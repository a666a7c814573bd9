using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Management.ClientCommon.Controls;
using Management.ClientCommon.Windows;

namespace Management.Wpf
{
    /// <summary>
    /// A window that selects a disk or several disks using a tree.
    /// The tree contains roots and their sub-folders.
    /// </summary>
    public partial class FolderSelectionWindow : Window, IFolderSelectionWindow, IManagementWindow
    {
        #region Members
        /// <summary>
        /// Holds the SelectionChanged subscribers; the event's add and remove accessors forward to
        /// this field.
        /// </summary>
        private Action _selectionChanged;
        private void OnChecked(bool val) { if (_selectionChanged != null) _selectionChanged(); }
        #endregion

        #region Constructor
        /// <summary>
        /// Constructor
        /// </summary>
        public FolderSelectionWindow()
        {
            this.InitializeComponent();
            // Unsubscribed again in OnClosing, so the tree stops raising into this window after it
            // closes.
            this.foldersTree.Checked += this.OnChecked;
        }
        #endregion

        #region IFolderSelectionWindow Members

        /// <summary>
        /// The list of the folders tree to display in the control
        /// </summary>
        public IList<ICheckBoxTreeViewItem> FoldersTree { get { return (IList<ICheckBoxTreeViewItem>) this.foldersTree.ItemsSource; } set { this.foldersTree.ItemsSource = value; } }

        /// <summary>
        /// Invoked when the selection of folders is changed
        /// </summary>
        public event Action SelectionChanged { add { _selectionChanged += value; } remove { _selectionChanged -= value; } }

        /// <summary>
        /// Set the error message
        /// </summary>
        public string ErrorMessage { set { MirageResourceDictionary.SetWarning(this.GetTemplateChild, value); } }
        #endregion

        #region IManagementWindow Members

        /// <summary>
        /// The window title
        /// </summary>
        public string WindowTitle { set { Title = value; MirageResourceDictionary.SetWindowTitle(this.GetTemplateChild, value); } }

        /// <summary>
        /// The window description
        /// </summary>
        public string WindowDescription { set { MirageResourceDictionary.SetDescription(this.GetTemplateChild, value); } }

        /// <summary>
        /// Enable\Disable the 'Ok' button
        /// </summary>
        public bool OkEnabled { set { okButton.IsEnabled = value; } }
        #endregion

        #region Protected Methods

        /// <summary>
        /// The OK button lives in the window template, so it can only be found and wired after the
        /// template is applied. OnLoad is raised last so handlers can already use OkEnabled.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            okButton = MirageResourceDictionary.GetOkButton(this.GetTemplateChild);

            okButton.Click += this.OkPressed;

            if (OnLoad != null) OnLoad();
        }
        #endregion

        #region Private methods
        /// <summary>
        /// Null until OnApplyTemplate runs; setting OkEnabled before that throws.
        /// </summary>
        private Button okButton;
        private void OkPressed(object sender, RoutedEventArgs e) { if (OnCommit != null) OnCommit(); }


        #endregion

        #region IManagementWindow Members

        public event Action OnCommit;

        public event Action OnLoad;

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            this.foldersTree.Checked -= this.OnChecked;

            // Detaching runs before the base call, even when a handler cancels the close.
            base.OnClosing(e);
        }
        #endregion
    }
}
