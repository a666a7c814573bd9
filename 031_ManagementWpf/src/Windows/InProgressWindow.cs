using System.Windows;
using System.Windows.Controls;
using Management.ClientCommon.Windows;
using Ralsalia.Common;

namespace Management.Wpf.Windows
{
    /// <summary>
    /// Shown while a long operation runs; the presenter closes it when the operation ends.
    /// </summary>
    public class InProgressWindow : Window, IInProgressWindow
    {
        public InProgressWindow()
        {
            FormRows.SetDialogStyle(this);
            Title = ManagementStrings.InProgress();
            Content = new StackPanel
            {
                Margin = new Thickness(20),
                Children =
                {
                    new TextBlock { Text = ManagementStrings.InProgress() },
                    new ProgressBar { IsIndeterminate = true, Height = 16, Width = 250, Margin = new Thickness(0, 10, 0, 0) },
                },
            };
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            MirageResourceDictionary.SetWindowTitle(GetTemplateChild, Title);
            MirageResourceDictionary.CollapseButtonsPanel(GetTemplateChild, true);
        }
    }
}
