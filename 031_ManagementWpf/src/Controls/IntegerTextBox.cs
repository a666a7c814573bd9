using System.Windows.Controls;

namespace Management.Wpf.Controls
{
    /// <summary>
    /// A TextBox that takes whole numbers only.
    /// </summary>
    public class IntegerTextBox : TextBox
    {
        public IntegerTextBox()
        {
            TextBoxMask.SetMask(this, TextBoxMaskType.Integer);
        }
    }
}
