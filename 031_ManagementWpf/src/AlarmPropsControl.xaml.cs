/*
 * Shows one alarm's properties in read-only fields. Assigning the write-only Alarm property fills
 * the ID, the open and close times in local time, the type's display string, the details, the
 * description and the close reason. It then hides the details and close-reason sections when their
 * text is empty.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using Ralsalia.Common;

using Management.ClientCommon.Controls;
using Ralsalia.Management.Common;

namespace Management.Wpf
{
    /// <summary>
    /// Interaction logic for AlarmPropsControl.xaml
    /// </summary>
    public partial class AlarmPropsControl : UserControl, IAlarmPropsControl
    {
        public AlarmPropsControl()
        {
            InitializeComponent();
        }

        #region IAlarmPropsControl Members

        /// <summary>
        /// Write-only, and each assignment refills every field from the given alarm.
        /// </summary>
        public AlarmInfo Alarm { set { OnAlarm(value); } }

        #endregion


        private void OnAlarm(AlarmInfo alarm)
        {
            var info = alarm;
        
            TB_ID.Text = info.AlarmId.Id.ToString();
            TB_Open_Time.Text = info.OpenTime.ToLocalTime().ToString();
            // An alarm with no close time gets an empty close field instead of a time.
            TB_Close_Time.Text = info.CloseTime == null ? string.Empty : info.CloseTime.Value.ToLocalTime().ToString();
            TB_Type.Text = new Ralsalia.Management.Common.DisplayEnum.AlarmTypeStringEnum{CodeValue = info.AlarmType}.DisplayStringValue;
            TB_Long.Text = info.Details;

            TB_Description.Text = info.Description.String;
            TB_CloseReason.Text = info.CloseReason.String;

            // These checks read the text boxes, so they must run after the boxes are filled above.
            RemoveNullDetails();
            RemoveNullCloseReason();
        }

        private void RemoveNullDetails()
        {
            // Null or empty text collapses both the label and its scroll area.
            if (!String.IsNullOrEmpty(TB_Long.Text))
                return;

            TB_LongLabel.Visibility = Visibility.Collapsed;
            TB_LongScroll.Visibility = Visibility.Collapsed;
        }

        private void RemoveNullCloseReason()
        {
            if (!String.IsNullOrEmpty(TB_CloseReason.Text))
                return;

            TB_CloseReasonLabel.Visibility = Visibility.Collapsed;
            TB_CloseReasonScroll.Visibility = Visibility.Collapsed;
        }
    }
}
