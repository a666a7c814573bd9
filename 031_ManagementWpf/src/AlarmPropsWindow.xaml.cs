/*
 * Dialog window that shows an alarm by handing it to the hosted properties control. Its
 * ShowDialog, Close and Closing are exposed through explicit IManagementWindow members that
 * forward to the Window's own. Once the template is applied, it sets the title and passes
 * GetTemplateChild to a helper that works on the buttons panel.
 */
using System;
using System.Windows;

using Management.ClientCommon.Windows;
using Ralsalia.Management.Common;

namespace Management.Wpf
{
    /// <summary>
    /// Interaction logic for AlarmPropsWindow.xaml
    /// </summary>
    public partial class AlarmPropsWindow : Window, IAlarmPropsWindow
    {
        public AlarmPropsWindow()
        {
            InitializeComponent();
        }


        public void SetAlarmInfo(AlarmInfo alarm)
        {
            // A null alarm leaves the control showing whatever it held before.
            if (alarm == null)
                return;

            alarmPropsControl.Alarm = alarm;
        }

        #region IManagementWindow Members

        Nullable<Boolean> IManagementWindow.ShowDialog()
        {
            return ShowDialog();
        }

        void IManagementWindow.Close()
        {
            Close();
        }

        event System.ComponentModel.CancelEventHandler IManagementWindow.Closing
        {
            add { Closing += value; }
            remove { Closing -= value; }
        }

        #endregion


        /// <summary>
        /// Template parts exist only after base.OnApplyTemplate, so the helper gets
        /// GetTemplateChild here rather than in the constructor.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            Title = "Alarm Properties";
            MirageResourceDictionary.CollapseButtonsPanel(GetTemplateChild, true);
        }
    }
}
