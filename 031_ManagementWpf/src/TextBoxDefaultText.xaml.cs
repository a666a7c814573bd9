using System;
using System.Windows;
using System.Windows.Controls;

namespace Management.Wpf
{
    /// <summary>
    /// Text box that shows a default text while empty, with the visible-text logic delegated to
    /// DefaultTextHelper.
    /// </summary>
    public class TextBoxDefaultText : TextBox, IDefaultTextControl
    {
        #region DependencyProperties

        /// <summary>
        /// Dependency property backing DefaultText, so the default text can be bound and styled.
        /// </summary>
        public static readonly DependencyProperty defaultText = DependencyProperty.Register("DefaultText", typeof(string), typeof(TextBoxDefaultText));

        #endregion

        public Control Control
        {
            get
            {
                return this;
            }
        }

        public string DefaultText
        {
            get
            {
                return (string)GetValue(defaultText);
            }
            set
            {
                SetValue(defaultText, value);
            }
        }

        /// <summary>
        /// Get or sets the text.
        /// </summary>
        public new string Text
        {
            // Goes through the helper, so the default text shown in the box is not returned as
            // user input; GetText gives the raw box content.
            get
            {
                return defaultTextHelper.Text;
            }
            set
            {
                defaultTextHelper.Text = value;
            }
        }

        /// <summary>
        /// Retrieves the default value of the text box.
        /// </summary>
        /// <returns>Returns the default text.</returns>
        public string GetDefaultText()
        {
            return DefaultText;
        }

        /// <summary>
        /// Retrieves the exact text value of the text box.
        /// </summary>
        /// <returns>Returns the exact text value.</returns>
        public string GetText()
        {
            return base.Text;
        }

        /// <summary>
        /// Sets the text to whatever was specified.
        /// </summary>
        public void SetText(string value)
        {
            base.Text = value;
        }

        /// <summary>
        /// The helper is created only here, so Text must not be used before the control is
        /// initialized.
        /// </summary>
        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);

            defaultTextHelper = new DefaultTextHelper(this);
            defaultTextHelper.OnInitialized(e);
        }

        #region Internal

        private DefaultTextHelper defaultTextHelper;

        #endregion
    }
}
