namespace Management.Wpf
{
    using System.Windows.Controls;

    /// <summary>
    /// Date columns: the date is typed as text and read by the column's date parser, which takes
    /// it as local time.
    /// </summary>
    public abstract class DateControlHandler : FilterControlHandlerBase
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
