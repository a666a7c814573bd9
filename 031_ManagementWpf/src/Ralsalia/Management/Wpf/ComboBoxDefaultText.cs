/*
 * A ComboBox that lets a shared DefaultTextHelper manage placeholder text through
 * IDefaultTextControl. Its Text property is routed through the helper. GetText and SetText give
 * the helper direct access to the ComboBox's own text, and GetDefaultText supplies the
 * DefaultSelectionText value. The helper is created in OnInitialized and stays null until then, so
 * Text works only after initialization.
 */
using System;
using Management.Wpf;
using Management.ClientCommon.Controls;
using System.Windows;
using System.Windows.Controls;

namespace Ralsalia.Management.Wpf
{
    public class ComboBoxDefaultText : ComboBox, IDefaultTextControl
    {
        public ComboBoxDefaultText()
            : base()
        {

        }

        /// <summary>
        /// Registered under the name "DefaultSelectionText" so that XAML can set or bind it through
        /// the CLR wrapper below.
        /// </summary>
        public static readonly DependencyProperty defaultSelectionText =
            DependencyProperty.Register("DefaultSelectionText", typeof(String), typeof(ComboBoxDefaultText));

        private DefaultTextHelper defaultTextHelper;

        public Control Control
        {
            get { return this; }
        }

        public String DefaultSelectionText
        {
            get { return (String)GetValue(defaultSelectionText); }
            set { SetValue(defaultSelectionText, value); }
        }

        /// <summary>
        /// Hides ComboBox.Text: only code typed as ComboBoxDefaultText goes through the helper,
        /// while code typed as ComboBox still reaches the base property.
        /// </summary>
        public string Text
        {
            get
            {
                return defaultTextHelper.Text;
            }
            set
            {
                defaultTextHelper.Text = value;
            }
        }

        public string GetDefaultText()
        {
            return DefaultSelectionText;
        }

        public string GetText()
        {
            // Uses base.Text so the helper reads the real combo text instead of coming back
            // through the Text property above.
            return base.Text;
        }

        public void SetText(string value)
        {
            base.Text = value;
        }

        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);

            // Created after base.OnInitialized, by which point properties set in XAML, such as
            // DefaultSelectionText, are in place.
            defaultTextHelper = new DefaultTextHelper(this);
            defaultTextHelper.OnInitialized(e);
        }

    }
}
