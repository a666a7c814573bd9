/*
 * Lets the user choose how a CVD is restored onto a target device in the rebase wizard. Init
 * stores the CVD and container and shows both OS licenses. It then asks RestoreOptionsHelper which
 * of the three options are allowed and suggested, and enables and checks the buttons to match. In
 * HW mode it also replaces the captions and descriptions with hardware-specific strings. Whenever
 * a button is checked, RestoreOptionChecked reports the current RestoreOption through
 * RestoreOptionChanged, and AllDisabled tells callers when no option can be chosen.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Ralsalia.Common;
using Ralsalia.Common.Resources.DisplayEnums;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Management.ClientCommon;
using Management.ClientCommon.Controls;
using Management.ClientCommon.Presenters;
using Management.Wpf.i18n;

namespace Management.Wpf
{
    /// <summary>
    /// Interaction logic for RestoreOptionsControl.xaml
    /// </summary>
    public partial class RestoreOptionsControl : UserControl, IRestoreOptionsControl
    {
        /// <summary>
        /// These are set only by Init and stay null until its first call, which the repeat check in
        /// Init relies on.
        /// </summary>
        ManagementCvdInfo cvd;
        ContainerInfo container;
        bool allDisabled;
        readonly OSVersionStringEnum displayEnum = new OSVersionStringEnum();

        public RestoreOptionsControl()
        {
            InitializeComponent();
        }

        #region IRestoreOptionsControl Members

        public void Init(ManagementCvdInfo cvdInfo, ContainerInfo containerInfo, string title, RebaseWizardMode mode)
        {
            // A repeat call for the same CVD and container is ignored completely, so a new title
            // or mode is not applied either. Both arguments must be non-null, because their
            // members are read without checks.
            if (cvd != null && container != null && cvd.PvdId.Equals(cvdInfo.PvdId) && container.ContainerId.Equals(containerInfo.ContainerId))
            {
                // already initialized by the same data.
                return;
            }

            groupName.Header = title;
            cvd = cvdInfo;
            container = containerInfo;

            // Each line is its prefix, then the display text of the OS version, then ", " and the
            // license type.
            CVDLicense.Text = ManagementStrings.CVDLicense() + displayEnum.ToString(cvdInfo.OsVersion) +
                              ", " + cvdInfo.OsLicenseType;
            DeviceLicense.Text = ManagementStrings.DeviceLicense() + displayEnum.ToString(containerInfo.OsVersion) +
                                 ", " + containerInfo.OsLicenseType;

            // This has to come after the field assignments, because it reads cvd and container.
            DisableRestoreOptionsIfNeeded();

            // Setting strings messages depend on mode.
            if (mode.Equals(RebaseWizardMode.HW))
            {
                OverwriteTargetBut.Content = Strings.ResourceManager.GetString("HW_Overwrite_Target_With_CVD");
                KeepTargetBut.Content = Strings.ResourceManager.GetString("HW_Keep_Target_Windows_Image");
                KeepTargetUOnlyBut.Content = Strings.ResourceManager.GetString("HW_Restore_Only_User_Data_Settings");

                OverwriteTargetDesc.Text = Strings.ResourceManager.GetString("HW_Overwrite_Target_With_CVD_Desc");
                KeepTargetDesc.Text = Strings.ResourceManager.GetString("HW_Keep_Target_Windows_Image_Desc");
                KeepTargetUOnlyDesc.Text = Strings.ResourceManager.GetString("HW_Restore_Only_User_Data_Settings_Desc");
            }
        }

        void DisableRestoreOptionsIfNeeded()
        {
            bool allowOverwrite;
            bool suggestedOverwrite;
            bool allowDefault;
            bool suggestedDefault;
            bool allowKeepUser;
            bool suggestedKeepUser;

            RestoreOptionsHelper.GetStatus(cvd, container, out allowOverwrite, out suggestedOverwrite, out allowDefault, out suggestedDefault, out allowKeepUser, out suggestedKeepUser);
            // This is true only when none of the three options is allowed.
            allDisabled = !allowOverwrite && !allowDefault && !allowKeepUser;

            OverwriteTargetBut.IsEnabled = allowOverwrite;
            KeepTargetBut.IsEnabled = allowDefault;
            KeepTargetUOnlyBut.IsEnabled = allowKeepUser;

            // The suggested flags become the initial selection.
            OverwriteTargetBut.IsChecked = suggestedOverwrite;
            KeepTargetBut.IsChecked = suggestedDefault;
            KeepTargetUOnlyBut.IsChecked = suggestedKeepUser;
        }

        void RestoreOptionChecked(object sender, RoutedEventArgs e)
        {
            // With no subscribers there is nothing to report.
            if (RestoreOptionChanged == null)
                return;

            RestoreOptionChanged(RestoreOption);
        }

        public RestoreOption RestoreOption
        {
            get
            {
                // With no button checked this falls through to BILessUOnly, so that value
                // is also what callers get when nothing is selected.
                if (OverwriteTargetBut.IsChecked == true)
                    return RestoreOption.Overwrite;
                if (KeepTargetBut.IsChecked == true)
                    return RestoreOption.BILess;
                return RestoreOption.BILessUOnly;
            }
        }

        public event Action<RestoreOption> RestoreOptionChanged;

        public bool AllDisabled
        {
            get { return allDisabled; }
        }
        #endregion
    }
}
