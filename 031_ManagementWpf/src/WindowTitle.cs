/*
 * Defines an attached string property that pushes its value onto the Title of the element's
 * nearest ancestor Window. A UserControl that is not loaded yet also retries when Loaded fires,
 * when its Window ancestor can be found.
 */
using System.Windows;
using System.Windows.Controls;

namespace Management.Wpf
{
	public static class WindowTitle
	{
		public static readonly DependencyProperty windowTitleProperty =
			DependencyProperty.RegisterAttached(
				"WindowTitleProperty",
				typeof(string),
				typeof(UserControl),
				new FrameworkPropertyMetadata(null, WindowTitlePropertyChanged));

		public static string GetWindowTitle(DependencyObject element)
		{
			return (string)element.GetValue(windowTitleProperty);
		}

		public static void SetWindowTitle(DependencyObject element, string value)
		{
			element.SetValue(windowTitleProperty, value);
		}

		private static void WindowTitlePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var uc = d as UserControl;
			if (uc != null && !uc.IsLoaded)
			{
				// The handler removes itself after running, so the retry happens once per change
				// made before loading.
				uc.Loaded += SetTitle;
			}

			// Also tried right away; when no Window ancestor is found, the title is left
			// unchanged.
			SetTitle(d);
		}

		private static void SetTitle(object sender, RoutedEventArgs e)
		{
			var uc = sender as UserControl;
			SetTitle(uc);
			if (uc != null)
				uc.Loaded -= SetTitle;
		}

		private static void SetTitle(DependencyObject c)
		{
			var win = UIHelpers.FindAncestor<Window>(c);
			if (win != null)
				win.Title = GetWindowTitle(c);
		}

	}
}
