/*
 * Presents a cleanup toggle and a message label behind IEnforceTypeControl, and relays the
 * program-files diff button click to whatever subscribes to ExportProgramFilesDiffClick.
 */
namespace Management.Wpf
{
  using System;
  using System.Windows;
  using System.Windows.Controls;

  using Ralsalia.Common;
  using Ralsalia.Common.Resources;
  using Management.ClientCommon.Controls;
  using Ralsalia.Management.Common;

  public partial class EnforceTypeControl : UserControl, IEnforceTypeControl
  {
    public event Action ExportProgramFilesDiffClick;

    public EnforceTypeControl()
    {
      this.InitializeComponent();
    }

    public bool MCleanup
    {
      get
      {
        return this.mCleanupButton.IsChecked.Value;
      }
    }

    public string Message
    {
      set
      {
        this.messageLabel.Content = value;
      }
    }

    private void ProgramFilesDiffClick(object sender, RoutedEventArgs e)
    {
      // Reading the delegate into a local first means an unsubscribe between the check and the
      // call cannot null it out.
      Action action = this.ExportProgramFilesDiffClick;
      if (action != null)
      {
        action();
      }
    }
  }
}
