/*
 * Fills read-only text fields from an EventInfo given to the Event setter, converting times to
 * local time and numeric codes to enum names, and collapses the long-description and exception
 * sections when they have no text. Collapsing is one-way: neither setter makes a hidden section
 * visible again.
 */
namespace Management.Wpf
{
  using System;
  using System.Windows;
  using System.Windows.Controls;

  using Ralsalia.Common.Events;
  using Ralsalia.Management.Common;

  /// <summary>
  /// Interaction logic for EventPropsControl.xaml
  /// </summary>
  public partial class EventPropsControl : UserControl
  {
    public EventPropsControl()
    {
      InitializeComponent();
    }

    public EventInfo Event
    {
      set
      {
        EventInfo eventGot = value;

        this.TB_ID.Text = eventGot.Id.ToString();
        this.TB_Ack.Text = eventGot.Ack.ToString();
        this.TB_Conatiner.Text = eventGot.ContainerId == null ? string.Empty : eventGot.ContainerId.ToString();
        this.TB_Start_Date.Text = eventGot.StartTime.ToLocalTime().ToString();
        this.TB_Last_Date.Text = eventGot.LastTime.ToLocalTime().ToString();

        string longDescriptionFormat = eventGot.LongDescription;
        try
        {
          // LongDescription is a composite format string filled from LongDescriptionParams; a
          // malformed format or too few arguments throws, and the catch falls back to empty text,
          // which then hides the section.
          this.TB_Long.Text = longDescriptionFormat == null ? "" : string.Format(longDescriptionFormat, eventGot.LongDescriptionParams);
        }
        catch
        {
          this.TB_Long.Text = "";
        }

        this.TB_Short.Text = eventGot.ShortDescription ?? string.Empty;
        
        // Severity and Type are cast to their enums; a value with no named member prints as its
        // number.
        this.TB_Severity.Text = ((EventSeverity)eventGot.Severity).ToString();
        this.TB_Type.Text = ((EventType)eventGot.Type).ToString();

        this.TB_Source.Text = eventGot.Source;
        this.TB_Counter.Text = eventGot.Counter.ToString();

        RemoveNullDescription();
      }
    }

    private void RemoveNullDescription()
    {
      if (String.IsNullOrEmpty(this.TB_Long.Text))
      {
        this.TB_LongLabel.Visibility = Visibility.Collapsed;
        this.TB_LongScroll.Visibility = Visibility.Collapsed;
      }
    }

    public string Exception
    {
      set
      {
        this.ExceptionDescription.Text = value;
        if (String.IsNullOrEmpty(this.ExceptionDescription.Text))
        {
          this.ExceptionDescriptionLabel.Visibility = Visibility.Collapsed;
          this.ExceptionDescriptionScroll.Visibility = Visibility.Collapsed;
        }
      }
    }
  }
}
