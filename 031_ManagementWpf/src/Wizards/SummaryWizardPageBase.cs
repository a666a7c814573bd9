using System.Windows;
using System.Windows.Controls;

namespace Management.Wpf.Wizards
{
    /// <summary>
    /// The last page of a wizard: shows the summary text that the presenter builds.
    /// </summary>
    public class SummaryWizardPageBase : WizardPage
    {
        private readonly TextBox summaryBox = new TextBox
        {
            IsReadOnly = true,
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };

        public SummaryWizardPageBase()
        {
            Content = summaryBox;
        }

        public string SummaryText
        {
            get { return summaryBox.Text; }
            set { summaryBox.Text = value; }
        }
    }
}
