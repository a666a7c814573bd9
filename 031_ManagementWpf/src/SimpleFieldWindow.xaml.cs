/*
 * Backs a one-field input dialog with a label, optional grey default text and a length limit.
 * Title and description are kept from the constructor and applied in OnApplyTemplate, since the
 * template parts they go into exist only then. OK is enabled only while the trimmed text is
 * non-empty. Pressing it disables OK and raises OnCommit with the window, and setting a non-empty
 * ErrorMessage enables OK again so the user can retry.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Management.ClientCommon.Windows;

namespace Management.Wpf {
    /// <summary>
    /// A simple (one edit box) dialog box
    /// </summary>
    public partial class SimpleFieldWindow : Window, ISimpleFieldWindow {
        /// <summary>
        /// Held until OnApplyTemplate, which writes it to both the window title and the template's
        /// title area.
        /// </summary>
        private readonly string title;
        private readonly string description;
        private Button OkButton;

        /// <summary>
        /// Constructor
        /// </summary>
        public SimpleFieldWindow (string title, string description, string label, string initialText, string defaultText, int maxLength) {
			this.title = title;
			this.description = description;
			Init (initialText, defaultText, label);
			// Set after Init, because textField exists only once InitializeComponent has run.
			textField.MaxLength = maxLength;
		}


        /// <summary>
        /// Constructor
        /// </summary>
        public SimpleFieldWindow(string title, string description, string label, string initialText, int maxLength) : this(title, description, label, initialText, null, maxLength){
        }

        private void Init(string initialText, string defaultText, string label){
            this.InitializeComponent();
            if (defaultText != null)
                textField.DefaultText = defaultText;
            if (initialText != null)
                textField.Text = initialText;
            textField.Focus();
            labelField.Content = label;
        }

        private void OkPressed (object sender, RoutedEventArgs e) { 
            // Disabling OK first keeps a second press from raising OnCommit again until
            // ErrorMessage re-enables the button.
            OkButton.IsEnabled = false;
            if (OnCommit != null) 
                OnCommit (this); 
        }

        /// <summary>
        /// The text that is typed in the edit box
        /// </summary>
        public string TextField { get { return textField.Text.Trim(); } set { textField.Text = value; } }

        /// <summary>
        /// The default text that is shown in gray in the edit box
        /// </summary>
        public string TextFieldDefault { get { return textField.DefaultText.Trim(); } set { textField.DefaultText = value; } }

        /// <summary>
        /// Set the error message
        /// </summary>
        public string ErrorMessage { 
            set { 
                MirageResourceDictionary.SetWarning(this.GetTemplateChild, value);
                
                // Any value other than the empty string, null included, re-enables OK; an empty
                // message leaves it disabled after a commit.
                if(value != string.Empty)
                    OkButton.IsEnabled = true;
            } 
        }
        
        /// <summary>
        /// Invoked after the dialog is closed with success
        /// </summary>
        public event Action<object> OnCommit;

        /// <summary>
        /// The message to display
        /// </summary>
        public string Message { get { return message.Content.ToString(); } set { message.Content = value; } }


        public override void OnApplyTemplate ()
        {
            base.OnApplyTemplate ();

            this.Title = title;
            MirageResourceDictionary.SetWindowTitle(this.GetTemplateChild, title);

            MirageResourceDictionary.SetDescription(this.GetTemplateChild, description);

            OkButton = MirageResourceDictionary.GetOkButton(this.GetTemplateChild);

            OkButton.Click += this.OkPressed;

            // Sets OK for the initial text: for example, an initial text of "  " trims to length 0
            // and leaves OK disabled.
            ValidateButtons();
        }

        private void ValidateButtons(){
            // Text changes can arrive before OnApplyTemplate has supplied the button; the call
            // made there afterwards sets the state.
            if(this.OkButton == null)
                return;
            this.OkButton.IsEnabled = this.textField != null && this.textField.Text.Trim().Length > 0;
        }

        private void  textChanged(object sender, TextChangedEventArgs e){
            ValidateButtons();
        }
    }
}
