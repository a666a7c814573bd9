namespace Management.Wpf
{
    using System.Windows.Controls;

    /// <summary>
    /// Duration columns: the time span is typed as text ([d.]hh:mm:ss) and read by the column's
    /// time span parser.
    /// </summary>
    public abstract class TimeSpanControlHandler : FilterControlHandlerBase
    {
        private readonly TextBox control = new TextBox();

        public override Control InputControl
        {
            get { return control; }
        }

        public override object Value
        {
            get { return Parse(control.Text); }
            set { control.Text = value.ToString(); }
        }
    }
}
