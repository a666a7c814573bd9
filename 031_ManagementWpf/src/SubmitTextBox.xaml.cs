/*
 * Pushes each edit to the bound source as it is typed, by calling UpdateSource on the Text binding
 * whenever the text changes.
 */
using System.Windows;
using System.Windows.Controls;

namespace Management.Wpf
{
    public class SubmitTextBox : TextBox
    {
        public SubmitTextBox()
        {
            TextChanged += SubmitTextBoxTextChanged;
        }

        private void SubmitTextBoxTextChanged(object sender, TextChangedEventArgs e)
        {
            var bindingExpression = GetBindingExpression(TextProperty);

            // Without a binding on Text there is nothing to push.
            if (bindingExpression != null)
            {
                bindingExpression.UpdateSource();
            }
        }
    }
}
