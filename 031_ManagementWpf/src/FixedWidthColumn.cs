/*
 * A grid view column whose width is pinned: Width is always coerced to FixedWidth, and changing
 * FixedWidth re-runs that coercion.
 */
using System.Windows;
using System.Windows.Controls;

namespace Management.Wpf {
    public class FixedWidthColumn : GridViewColumn {

        public static readonly DependencyProperty FixedWidthProperty;

        static FixedWidthColumn() {
            // FixedWidth defaults to NaN, and a GridViewColumn Width of NaN means the column
            // auto-sizes.
            FixedWidthProperty = DependencyProperty.Register("FixedWidth", typeof(double), typeof(FixedWidthColumn), new FrameworkPropertyMetadata(double.NaN, OnFixedWidthChanged));
            WidthProperty.OverrideMetadata(typeof(FixedWidthColumn), new FrameworkPropertyMetadata(null, OnCoerceWidth));
        }

        /// <summary>
        /// Any value assigned to Width, such as one from resizing the column header, is replaced by
        /// FixedWidth.
        /// </summary>
        private static object OnCoerceWidth(DependencyObject o, object baseValue) {
            var fixedWidthColumn = o as FixedWidthColumn;
            if (fixedWidthColumn != null) {
                return fixedWidthColumn.FixedWidth;
            }
            return baseValue;
        }

        public double FixedWidth {
            get { return (double)GetValue(FixedWidthProperty); }
            set { SetValue(FixedWidthProperty, value); }
        }

        private static void OnFixedWidthChanged(DependencyObject o, DependencyPropertyChangedEventArgs e) {
            var fixedWidthColumn = o as FixedWidthColumn;
            if (fixedWidthColumn != null) {
                // Coercion runs only when Width itself is evaluated, so a change to FixedWidth
                // must force it explicitly.
                fixedWidthColumn.CoerceValue(WidthProperty);
            }
        }

    }

}
