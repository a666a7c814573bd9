using System.Windows.Controls;

namespace Management.Wpf.Controls
{
    /// <summary>
    /// A TextBox that takes decimal numbers only.
    /// </summary>
    public class FloatingPointTextBox : TextBox
    {
        public FloatingPointTextBox()
        {
            TextBoxMask.SetMask(this, TextBoxMaskType.Decimal);
        }
    }
}
