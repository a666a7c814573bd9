/*
 * Backs a wizard window that runs an integrity report. It exposes its selection and options
 * controls, the report name and the summary text to a caller through IRunCvdIntegrityWizard. It
 * raises ShowingSummaryPage and ReportNameChanged so that caller can supply summary text and react
 * to name edits. Init must run first, because it builds the named controls that the accessors
 * return.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Management.ClientCommon.Windows;
using Management.ClientCommon.Wizards;
using Ralsalia.Common;

namespace Management.Wpf.Wizards
{
	/// <summary>
	/// Interaction logic for RunCvdIntegrityWizard.xaml
	/// </summary>
	public partial class RunCvdIntegrityWizard : IRunCvdIntegrityWizard
	{
		public event Action ShowingSummaryPage;
		public event Action ReportNameChanged;

		/// <summary>
		/// Hands the base class the wizard control declared in this window's XAML.
		/// </summary>
		protected override ClientCommon.Wizards.IWizard Wizard
		{
			get { return wizard; }
		}

		public void Init(bool showCVD)
		{
			this.InitializeComponent();

			// The default report name is built from the operating-system user name and an empty
			// second argument.
			reportNameText.Text = ManagementStrings.CvdIntegrityReport(Environment.UserName, "");
		}

		public ClientCommon.IDataListContainerControl GetCvdsSelectionControl()
		{
			return cvdSelectionControl;
		}

		public string ReportName
		{
			get
			{
				return reportNameText.Text;
			}
			set
			{
				reportNameText.Text = value;
			}
		}

		public ClientCommon.Controls.IRunCvdIntegrityOptionsControl GetRunCvdIntegrityOptionsControl()
		{
			return runCvdIntegrityOptionsControl;
		}

		protected override void OnInitialized(EventArgs e)
		{
			base.OnInitialized(e);

			// Runs on initialization, after the XAML content exists, so the wizard the base class
			// binds to is available.
			BindWizardCancelFinishActions();
		}

		public string Summary
		{
			set
			{
				// Write-only; the text goes straight to the summary page, so it should be set
				// before that page shows.
				summaryPage.SummaryText = value;
			}
		}

		private void SummaryPageSelecting(object arg1, ClientCommon.Wizards.WizardEventArgs arg2)
		{
			// Gives subscribers a point to compute and assign Summary while the summary page is
			// being selected.
			if (ShowingSummaryPage != null)
				ShowingSummaryPage();
		}

		public string WindowTitleBaseText
		{
			get
			{
				return wizard.WindowTitleBaseText;
			}
			set
			{
				wizard.WindowTitleBaseText = value;
			}
		}

		public string OptionsPageDescription
		{
			set { this.RunCvdIntegrityOptionsPage.Description = value; }
		}

		#region IManagementWindow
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

		private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
		{
			// The event carries no data, so handlers read ReportName to get the current text.
			if (ReportNameChanged != null)
				ReportNameChanged();
		}
	}
}
