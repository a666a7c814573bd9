using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Management.Wpf
{
    /// <summary>
    /// Attached properties that restrict what a TextBox takes: its TextBoxMaskType and, for
    /// numbers, a maximum value. Typed or pasted text that would break them is refused.
    /// </summary>
    public static class TextBoxMask
    {
        public static readonly DependencyProperty MaskProperty = DependencyProperty.RegisterAttached(
            "Mask", typeof(TextBoxMaskType), typeof(TextBoxMask), new PropertyMetadata(TextBoxMaskType.Any, OnMaskChanged));

        public static readonly DependencyProperty MaximumValueProperty = DependencyProperty.RegisterAttached(
            "MaximumValue", typeof(double), typeof(TextBoxMask), new PropertyMetadata(double.NaN));

        public static TextBoxMaskType GetMask(DependencyObject obj)
        {
            return (TextBoxMaskType)obj.GetValue(MaskProperty);
        }

        public static void SetMask(DependencyObject obj, TextBoxMaskType value)
        {
            obj.SetValue(MaskProperty, value);
        }

        public static double GetMaximumValue(DependencyObject obj)
        {
            return (double)obj.GetValue(MaximumValueProperty);
        }

        public static void SetMaximumValue(DependencyObject obj, double value)
        {
            obj.SetValue(MaximumValueProperty, value);
        }

        /// <summary>
        /// Whether text suits the mask: Any takes everything; Integer and Decimal take the empty
        /// text, a lone minus sign or a number of that kind not above maximum (NaN: no maximum).
        /// </summary>
        public static bool IsValid(string text, TextBoxMaskType mask, double maximum)
        {
            if (mask == TextBoxMaskType.Any || text.Length == 0 || text == "-")
                return true;
            double value;
            if (mask == TextBoxMaskType.Integer)
            {
                long integer;
                if (!long.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.CurrentCulture, out integer))
                    return false;
                value = integer;
            }
            else if (!double.TryParse(text, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.CurrentCulture, out value))
            {
                return false;
            }
            return double.IsNaN(maximum) || value <= maximum;
        }

        private static void OnMaskChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var box = d as TextBox;
            if (box == null)
                return;
            box.PreviewTextInput -= OnPreviewTextInput;
            DataObject.RemovePastingHandler(box, OnPasting);
            if ((TextBoxMaskType)e.NewValue == TextBoxMaskType.Any)
                return;
            box.PreviewTextInput += OnPreviewTextInput;
            DataObject.AddPastingHandler(box, OnPasting);
        }

        private static void OnPreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            e.Handled = !Accepts((TextBox)sender, e.Text);
        }

        private static void OnPasting(object sender, DataObjectPastingEventArgs e)
        {
            var text = e.DataObject.GetData(typeof(string)) as string;
            if (text == null || !Accepts((TextBox)sender, text))
                e.CancelCommand();
        }

        private static bool Accepts(TextBox box, string input)
        {
            string text = box.Text.Remove(box.SelectionStart, box.SelectionLength).Insert(box.SelectionStart, input);
            return IsValid(text, GetMask(box), GetMaximumValue(box));
        }
    }
}
