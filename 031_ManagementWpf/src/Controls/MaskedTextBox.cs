using System.Linq;
using System.Windows.Controls;

namespace Management.Wpf.Controls
{
    /// <summary>
    /// A TextBox whose text is complete when it fills its Mask: each '#' of the mask stands for a
    /// letter or digit, any other character for itself. Without a mask any text that is not empty
    /// is complete.
    /// </summary>
    public class MaskedTextBox : TextBox
    {
        public string Mask { get; set; }

        public bool MaskCompleted
        {
            get { return IsComplete(Text, Mask); }
        }

        public static bool IsComplete(string text, string mask)
        {
            if (string.IsNullOrEmpty(mask))
                return !string.IsNullOrEmpty(text);
            return text != null && text.Length == mask.Length &&
                   text.Zip(mask, (t, m) => m == '#' ? char.IsLetterOrDigit(t) : t == m).All(ok => ok);
        }
    }
}
