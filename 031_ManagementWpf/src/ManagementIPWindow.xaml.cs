/*
 * Collects a server address in a templated dialog. The dialog finds its OK button in the applied
 * template instead of declaring it in XAML, and keeps it disabled while the address box is empty.
 * Pressing OK closes the dialog with a true result, so callers read ServerIP after ShowDialog
 * returns.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Management.ClientCommon;
using Management.ClientCommon.Windows;
using Ralsalia.Common;
using Ralsalia.Common.Resources;

namespace Management.Wpf
{
	/// <summary>
	/// Interaction logic for ManagementIPWindow.xaml
	/// </summary>
	public partial class ManagementIPWindow:IInitializationWindow
	{
		/// <summary>
		/// Stays null until OnApplyTemplate assigns it, so text changes raised before the template
		/// exists must tolerate a missing button.
		/// </summary>
		private Button OkButton;

		public ManagementIPWindow()
		{
			InitializeComponent();
			IPAddress.Focus();
		}

		public string ServerIP
		{
			get { return IPAddress.Text; }
		}

		private void OkPressed(object sender, RoutedEventArgs e)
		{
			this.DialogResult = true;
			Close();
		}

		private void IPAddress_TextChanged(object sender, TextChangedEventArgs e)
		{
			ValidateButtons();
		}

		private void ValidateButtons()
		{
			// Skipped before the template is applied; OnApplyTemplate calls this again once the
			// button exists.
			if (OkButton != null)
				OkButton.IsEnabled = !string.IsNullOrEmpty(IPAddress.Text);
		}

		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();
			Title = ManagementStrings.AddSystem();
			MirageResourceDictionary.SetWindowTitle(s => GetTemplateChild(s), ManagementStrings.AddSystem());
			MirageResourceDictionary.SetDescription(s => GetTemplateChild(s),
			                                        ManagementStrings.ConfigureEvteToMirageManagementServerDetails());

			OkButton = MirageResourceDictionary.GetOkButton(s => GetTemplateChild(s));
			OkButton.Click += OkPressed;

			// Makes the button's first state match whatever text the box already holds, e.g.
			// disabled when it is empty.
			ValidateButtons();
		}

		#region IInitializationWindow
		/// <summary>
		/// The explicit interface members forward to the Window's own methods and event, letting
		/// callers drive the dialog only through the interface.
		/// </summary>
		bool? IManagementWindow.ShowDialog()
		{
			return ShowDialog();
		}

		void IManagementWindow.Close()
		{
			Close();
		}

		event CancelEventHandler IManagementWindow.Closing
		{
			add { Closing += value; }
			remove { Closing -= value; }
		}
		#endregion
	}
}
