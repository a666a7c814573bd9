/*
 * Builds a read-only property sheet for one audit event as a WPF grid made in code. Assigning
 * Event calls CreateAuditEventPropsControl, which adds a header row and then four label/value rows
 * through AddPropertyRow. The finished grid becomes the control's entire Content.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Ralsalia.Common;
using Ralsalia.Management.Common;

namespace Management.Wpf
{
    public class AuditEventPropsControl : UserControl
    {
        public AuditEventPropsControl()
        {
        }

        /// <summary>
        /// This property is write-only. Each assignment throws away the previous grid and builds a
        /// new one, so no state carries over between events.
        /// </summary>
        public AuditEventInfo Event
        {
            set { Content = CreateAuditEventPropsControl(value); }
        }

        static Grid CreateAuditEventPropsControl(AuditEventInfo auditEventInfo)
        {
            // The grid needs a header row plus these four property rows, so the loop below adds 5
            // auto-height rows.
            const int numOfPropRows = 4;
            Grid mainGrid = new Grid();

            // Column 0 sizes to the widest label, and column 1 takes the remaining width.
            mainGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            mainGrid.ColumnDefinitions.Add(new ColumnDefinition());
            for (int i = 0; i < numOfPropRows + 1; i++)
                mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            Label propertiesHeader = new Label
            {
                Content = ManagementStrings.AuditEventProperties(),
                Margin = new Thickness(0, 10, 0, 0),
                Foreground = new SolidColorBrush(Colors.SteelBlue),
                FontWeight = FontWeights.Black
            };
            Grid.SetColumnSpan(propertiesHeader, 2);
            Grid.SetColumn(propertiesHeader, 0);
            Grid.SetRow(propertiesHeader, 0);
            mainGrid.Children.Add(propertiesHeader);

            // rowNum goes from 1 to 4. The last call uses it without incrementing because no row
            // follows.
            int rowNum = 1;
            AddPropertyRow(mainGrid, ManagementStrings.Operation(), auditEventInfo.Operation, rowNum++);
            // The time is converted to local time and uses the default ToString, so the shown text
            // depends on the machine's time zone and culture.
            AddPropertyRow(mainGrid, ManagementStrings.Time(), auditEventInfo.Time.ToLocalTime().ToString(), rowNum++);
            AddPropertyRow(mainGrid, ManagementStrings.UserName(), auditEventInfo.Username, rowNum++);
            AddPropertyRow(mainGrid, ManagementStrings.Details(), auditEventInfo.Details, rowNum);

            return mainGrid;
        }

        static void AddPropertyRow(Panel mainGrid, string property, string value, int rowNum)
        {
            Label opLabel = new Label { Content = property + @":", FontWeight = FontWeights.Black, IsTabStop = false};
            Grid.SetColumn(opLabel, 0);
            Grid.SetRow(opLabel, rowNum);
            mainGrid.Children.Add(opLabel);

            // A read-only, borderless, transparent TextBox shows the value like plain text but
            // still lets the user select and copy it.
            TextBox opText = new TextBox
            {
                Text = value,
                IsReadOnly = true,
                Background = new SolidColorBrush(Colors.Transparent),
                VerticalAlignment = VerticalAlignment.Bottom,
                BorderBrush = null,
                Margin = new Thickness(0, 0, 0, 1),
                BorderThickness = new Thickness(0)
            };
            Grid.SetColumn(opText, 1);
            Grid.SetRow(opText, rowNum);
            mainGrid.Children.Add(opText);
        }
    }
}
