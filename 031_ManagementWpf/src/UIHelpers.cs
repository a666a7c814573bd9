using System.Windows;
using System.Windows.Media;
using Ralsalia.Common;
namespace Management.Wpf
{
    public static class UIHelpers
    {
        /// <summary>
        /// Finds the ancestor of given type in the given WPF control *VISUAL* tree.
        /// </summary>
        public static T FindAncestor<T>(DependencyObject control) where T : DependencyObject
        {
            // Starts at the parent, so the control itself is never returned even when it matches
            // T. Only visual parents are walked, so logical-only parents such as popup owners are
            // not reached.
            for (DependencyObject parent = VisualTreeHelper.GetParent(control); parent != null; parent = VisualTreeHelper.GetParent(parent))
            {
                T typedParent = parent as T;
                if (typedParent != null)
                {
                    return typedParent;
                }
            }
            
            // Null means no ancestor of type T exists up to the root of the visual tree.
            return null;
        }
    }
}
