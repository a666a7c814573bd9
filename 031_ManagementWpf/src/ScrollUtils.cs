using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Management.Wpf
{
    /// <summary>
    /// Scrolls a list back to its first row.
    /// </summary>
    public static class ScrollUtils
    {
        public static void ScrollToTop(DependencyObject list)
        {
            var viewer = FindScrollViewer(list);
            if (viewer != null)
                viewer.ScrollToTop();
        }

        private static ScrollViewer FindScrollViewer(DependencyObject element)
        {
            var viewer = element as ScrollViewer;
            if (viewer != null)
                return viewer;
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(element); i++)
            {
                viewer = FindScrollViewer(VisualTreeHelper.GetChild(element, i));
                if (viewer != null)
                    return viewer;
            }
            return null;
        }
    }
}
