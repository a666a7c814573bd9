/*
 * A WPF dialog for editing a layer's name and description, opened with an initial name,
 * description and image identifier. OnApplyTemplate sets the edit title and description, wires the
 * template's OK button and sets whether it is enabled. Each edit of the name re-checks that state.
 * Pressing OK passes the window to OnCommit subscribers, which read the trimmed name, the
 * description, the identifier and the version back.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Management.ClientCommon.Windows;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;

namespace Management.Wpf
{
    public partial class EditBiWindow : Window, IEditBiWindow
    {
        public EditBiWindow(String biName, String description, ImageIdentifier imageIdentifier)
        {
            InitializeComponent();
            BINameText.Focus();
            BiName = biName;
            BiDescription = description;
            // Kept only as a property for commit handlers; no control displays it.
            BiIdentifier = imageIdentifier;
            BINameText.SelectAll();
        }

        public string ErrorMessage
        {
            set
            {
                MirageResourceDictionary.SetWarning(GetTemplateChild, value);
            }
        }

        public string BiName
        {
            get
            {
                return BINameText.Text == null ? null : BINameText.Text.Trim();
            }
            set
            {
                BINameText.Text = value;
            }

        }

        public ImageIdentifier BiIdentifier { get; set; }

        public string BiDescription
        {
            get
            {
                return BIDescriptionText.Text;
            }
            set
            {
                BIDescriptionText.Text = value;
            }
        }

        /// <summary>
        /// The constructor does not set this, so it holds its default unless a caller assigns it.
        /// </summary>
        public ImageVersion BiVersion { get; set; }

        /// <summary>
        /// There is no check here; an empty name is blocked only because ValidateButtons disables
        /// the button.
        /// </summary>
        private void OkPressed(object sender, RoutedEventArgs e)
        {

            if (onCommit != null)
                onCommit(this);
        }

        private void BINameText_TextChanged(object sender, TextChangedEventArgs e)
        {
            ValidateButtons();
        }

        private void ValidateButtons()
        {
            if (OkButton != null)
                OkButton.IsEnabled = BINameText != null && !String.IsNullOrEmpty(BINameText.Text.Trim());
        }

        private Action<IEditBiWindow> onCommit;

        public event Action<IEditBiWindow> OnCommit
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

        /// <summary>
        /// Null until OnApplyTemplate finds it in the template.
        /// </summary>
        private Button OkButton;

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            Title = ManagementStrings.Edit();
            MirageResourceDictionary.SetWindowTitle(GetTemplateChild, ManagementStrings.EditLayerInfo());
            MirageResourceDictionary.SetDescription(GetTemplateChild, ManagementStrings.ChangeLayerNameOrDescription());

            OkButton = MirageResourceDictionary.GetOkButton(GetTemplateChild);

            if (OkButton != null) OkButton.Click += OkPressed;
            ValidateButtons();
        }
    }
}
