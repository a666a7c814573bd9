using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Data;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;

namespace Management.Wpf
{
    /// <summary>
    /// A machine's fixed drives: name, label, size and free space.
    /// </summary>
    public class DriveControl : UserControl
    {
        protected readonly ListView List = new ListView();

        public DriveControl()
        {
            var view = new GridView();
            view.Columns.Add(new GridViewColumn { Header = "Drive", DisplayMemberBinding = new Binding("Name") });
            view.Columns.Add(new GridViewColumn { Header = "Label", DisplayMemberBinding = new Binding("Label") });
            view.Columns.Add(new GridViewColumn { Header = "Size", DisplayMemberBinding = new Binding("Totalsize") { Converter = new ByteCountConverter() } });
            view.Columns.Add(new GridViewColumn { Header = "Free", DisplayMemberBinding = new Binding("Freespace") { Converter = new ByteCountConverter() } });
            List.View = view;
            Content = List;
        }

        public void SetDrives(IList<DriveInformation> drives)
        {
            List.ItemsSource = drives;
        }

        /// <summary>
        /// Shows a byte count the way the console shows sizes.
        /// </summary>
        public class ByteCountConverter : IValueConverter
        {
            public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                return ByteUtil.GetDisplayBytesString(System.Convert.ToInt64(value));
            }

            public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                throw new System.NotSupportedException();
            }
        }
    }
}
