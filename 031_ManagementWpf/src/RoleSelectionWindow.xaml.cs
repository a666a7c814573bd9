/*
 * Shows a dialog that asks the user to pick one role from a combo box. The constructor stores the
 * caption, title, description and label text, and OnApplyTemplate applies them, because the
 * template parts and the OK button exist only after the template is applied. The caller supplies
 * the roles through Roles, which becomes the grid's data context, and reads SelectedRole after
 * ShowDialog returns true. OK is enabled only while a role is selected. The explicit
 * IManagementWindow members forward to the Window's own ShowDialog, Close and Closing.
 */
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using Management.ClientCommon.Windows;
using Ralsalia.Management.Common;

namespace Management.Wpf
{
    public partial class RoleSelectionWindow : Window, IRoleSelectionWindow, IManagementWindow, IComponentConnector
    {
        private Button OkButton;
        private readonly string windowCaption;
        private readonly string windowTitle;
        private readonly string windowDescription;
        private readonly string comboLable;

        public RoleSelectionWindow(string windowCaption, string windowTitle, string windowDescription, string comboLable)
        {
            InitializeComponent();
            this.windowCaption = windowCaption;
            this.comboLable = comboLable;
            this.windowDescription = windowDescription;
            this.windowTitle = windowTitle;
        }

        public RoleInfo SelectedRole
        {
            get
            {
                // The cast expects the combo's items to be RoleInfo objects from the list given to
                // Roles; it is null when nothing is selected.
                return (RoleInfo) rolesCombo.SelectedItem;
            }
        }

        public IList<RoleInfo> Roles
        {
            set
            {
                // The list is set as the data context rather than assigned to the combo directly,
                // so the combo's items come from bindings defined in the markup.
                ContainingGrid.DataContext = value;
            }
        }

        private void rolesCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ValidateButtons();
        }

        private void ValidateButtons()
        {
            // OkButton is null until OnApplyTemplate has run, so selection changes before then do
            // nothing here.
            if (OkButton != null)
            {
                OkButton.IsEnabled = !(rolesCombo.SelectedItem == null);
            }
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            Title = windowCaption;
            MirageResourceDictionary.SetWindowTitle(GetTemplateChild, windowTitle);
            MirageResourceDictionary.SetDescription(GetTemplateChild, windowDescription);
            label.Content = comboLable;
            OkButton = MirageResourceDictionary.GetOkButton(GetTemplateChild);
            OkButton.Click += OkPressed;
            // Sets the button's initial state, so OK starts disabled when no role is preselected.
            ValidateButtons();
        }

        private void OkPressed(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        #region IManagementWindow members

        bool? IManagementWindow.ShowDialog()
        {
            return ShowDialog();
        }

        void IManagementWindow.Close()
        {
            Close();
        }

        event CancelEventHandler IManagementWindow.Closing
        {
            add
            {
                Closing += value;
            }
            remove
            {
                Closing -= value;
            }
        }

        #endregion
    }
}
