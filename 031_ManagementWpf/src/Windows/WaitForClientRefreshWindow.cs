using System.Windows;
using System.Windows.Controls;
using Management.ClientCommon.Windows;
using Ralsalia.Common;

namespace Management.Wpf.Windows
{
    /// <summary>
    /// Shown while the console waits for a woken device to report; the presenter closes it when
    /// the device has reported, and Cancel stops the wait.
    /// </summary>
    public class WaitForClientRefreshWindow : Window, IWaitForClientRefreshWindow
    {
        public WaitForClientRefreshWindow()
        {
            FormRows.SetDialogStyle(this);
            Title = ManagementStrings.WaitForDeviceUpload();
            Content = new ProgressBar { IsIndeterminate = true, Height = 16, Width = 250, Margin = new Thickness(20) };
        }

        public bool IsCancelled { get; private set; }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            MirageResourceDictionary.SetWindowTitle(GetTemplateChild, Title);
            MirageResourceDictionary.GetOkButton(GetTemplateChild).Visibility = Visibility.Collapsed;
            MirageResourceDictionary.GetCancelButton(GetTemplateChild).Click += (sender, e) => IsCancelled = true;
        }
    }
}
