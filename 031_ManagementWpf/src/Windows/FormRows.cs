using System.Windows;
using System.Windows.Controls;

namespace Management.Wpf.Windows
{
    /// <summary>
    /// Lays out the dialogs of this folder: one labelled field a row, in the console's window style
    /// (title, description, warning line and OK/Cancel come from that style's template).
    /// </summary>
    internal static class FormRows
    {
        public static void SetDialogStyle(Window window)
        {
            window.Style = MirageResourceDictionary.WindowStyle;
            window.SizeToContent = SizeToContent.WidthAndHeight;
            window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }

        /// <summary>Pairs of label text and field; a null label lets the field span both columns.</summary>
        public static Grid Create(params object[] labelsAndFields)
        {
            var grid = new Grid { Margin = new Thickness(10) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(250, GridUnitType.Star) });
            for (int i = 0; i < labelsAndFields.Length; i += 2)
            {
                var field = (FrameworkElement)labelsAndFields[i + 1];
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                Grid.SetRow(field, i / 2);
                field.Margin = new Thickness(3);
                if (labelsAndFields[i] == null)
                {
                    Grid.SetColumnSpan(field, 2);
                }
                else
                {
                    var label = new Label { Content = labelsAndFields[i] + ":" };
                    Grid.SetRow(label, i / 2);
                    Grid.SetColumn(field, 1);
                    grid.Children.Add(label);
                }
                grid.Children.Add(field);
            }
            return grid;
        }
    }
}
