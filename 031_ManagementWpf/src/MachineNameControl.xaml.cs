/*
 * Edits how a provisioned machine will be named and whether it joins a domain or a workgroup.
 * Three naming choices feed GetFullName: keep the CVD name, use the device name, or type a new
 * name. Any change to a name, its description or the domain list goes through UpdateFullName,
 * which refreshes the preview text and then raises ValidateControlButtons. Subscribers to that
 * event decide whether buttons are enabled; the control does no validation itself. The description
 * strings are kept in fields so a button caption can be rebuilt whenever its name or its
 * description changes.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Ralsalia.Common;
using Management.ClientCommon.Controls;

namespace Management.Wpf
{
    /// <summary>
    /// Interaction logic for MachineNameControl.xaml
    /// </summary>
    public partial class MachineNameControl : UserControl, IMachineNameControl
    {
        /// <summary>
        /// These hold the values behind the two name choices. The matching Desc fields hold the
        /// caption prefixes shown on the buttons.
        /// </summary>
        string cvdName;
        string cvdNameDesc;
        string deviceName;
        string deviceNameDesc;

        public MachineNameControl()
        {
            // These are the default captions, which KeepCvdDescription and UseDeviceDescription
            // can replace.
            cvdNameDesc = ManagementStrings.KeepCVDName();
            deviceNameDesc = ManagementStrings.UseDeviceName();

            InitializeComponent();

            // Hooking to text change when username and password changes works. Cannot 
            // do it through text properties since password isn't a text property.
            UserText.TextChanged += ValidateControl;
        }

        #region IMachineNameControl Members
        public string CvdName
        {
            get { return cvdName; }
            set
            {
                cvdName = value;
                // The caption is the description followed by the name in parentheses. For example,
                // description "Keep" and name "PC01" give "Keep (PC01)".
                KeepNameBut.Content = cvdNameDesc + " (" + cvdName + ")";
                UpdateFullName();
            }
        }

        public string KeepCvdDescription
        {
            get { return cvdNameDesc; }
            set
            {
                cvdNameDesc = value;
                // Assigning the current name back through the property rebuilds the caption with
                // the new description and refreshes the preview.
                CvdName = cvdName;
            }
        }

        /// <summary>
        /// This setter is write-only. False collapses the naming options and also the CVD label,
        /// the keep-name button and the separator. True makes only the first four visible again.
        /// </summary>
        public bool ShowNamingOptions
        {
            set
            {
                Visibility newVisibility = value ? Visibility.Visible : Visibility.Collapsed;
                DeviceNameBut.Visibility = newVisibility;
                SetNameBut.Visibility = newVisibility;
                SetNameText.Visibility = newVisibility;
                FullNameText.Visibility = newVisibility;

                if (!value)
                {
                    CvdNameLabel.Visibility = Visibility.Collapsed;
                    KeepNameBut.Visibility = Visibility.Collapsed;
                    seperator.Visibility = Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// The keep-name choice is always hidden here. If single is true, the new-name choice is
        /// enabled. Otherwise that choice is disabled, the preview is hidden, and the device-name
        /// caption is reset to the default string without the device name. Either way the buttons
        /// are revalidated.
        /// </summary>
        public void SetProvisioningMultiplicity(bool single)
        {
            KeepNameBut.Visibility = Visibility.Collapsed;
            if (single)
            {
                SetNameBut.IsEnabled = true;
            }
            else
            {
                SetNameBut.IsEnabled = false;
                FullNameText.Visibility = Visibility.Collapsed;
                DeviceNameBut.Content = ManagementStrings.UseDeviceName();
            }
            ValidateControl();
        }

        public string Explanation
        {
            set { ExplanationText.Text = value; }
        }

        public bool DomainGroupEnabled
        {
            get
            {
                return DomainGroup.IsEnabled;
            }
            set
            {
                DomainGroup.IsEnabled = value;
            }
        }

        public string DeviceName
        {
            get { return deviceName; }
            set
            {
                deviceName = value;
                DeviceNameBut.Content = deviceNameDesc + " (" + deviceName + ")";
                UpdateFullName();
            }
        }

        public string UseDeviceDescription
        {
            get { return deviceNameDesc; }
            set
            {
                deviceNameDesc = value;
                DeviceName = deviceName;
            }
        }

        public string NewName
        {
            get { return SetNameText.Text; }
            set { SetNameText.Text = value; }
        }

        public bool KeepName
        {
            // IsChecked is a nullable bool, so comparing it with true treats both unchecked and
            // indeterminate as false.
            get { return KeepNameBut.IsChecked == true; }
            set { KeepNameBut.IsChecked = value; }
        }

        public bool UseDeviceName
        {
            get { return DeviceNameBut.IsChecked == true; }
            set { DeviceNameBut.IsChecked = value; }
        }

        public bool SetName
        {
            get { return SetNameBut.IsChecked == true; }
            set { SetNameBut.IsChecked = value; }
        }

        public bool ShowErrorMessage
        {
            // Hidden keeps the message's space reserved, so the layout does not shift when the
            // message appears.
            set { ErrorMessage.Visibility = value ? Visibility.Visible : Visibility.Hidden; }
        }

        public bool DomainMember
        {
            get { return DomainBut.IsChecked == true; }
            set
            {
                // Both buttons are set, so exactly one of domain and workgroup ends up checked.
                DomainBut.IsChecked = value;
                WorkgroupBut.IsChecked = !value;
            }
        }

        public string Workgroup
        {
            get { return WorkgroupText.Text; }
            set { WorkgroupText.Text = value; }
        }

        public string Domain
        {
            get { return DomainCombo.Text; }
            set { DomainCombo.Text = value; }
        }

        public string[] DomainOptions
        {
            get { return ToStringCollection(DomainCombo.Items); }
            set
            {
                // This replaces the whole list, and a null array leaves it empty. The preview is
                // then refreshed and the buttons revalidated.
                UpdateItems(DomainCombo.Items, value);
                UpdateFullName();
            }
        }

        public string Ou
        {
            get { return OuCombo.Text; }
            set { OuCombo.Text = value; }
        }

        public string[] OuOptions
        {
            get { return ToStringCollection(OuCombo.Items); }
            set { UpdateItems(OuCombo.Items, value); }
        }

        public string User
        {
            get { return UserText.Text; }
            set { UserText.Text = value; }
        }

        public string Password
        {
            get { return PassText.Password; }
            set { PassText.Password = value; }
        }

        /// <summary>
        /// This is the suffix appended to the preview name. It is separate from Domain and the
        /// domain combo.
        /// </summary>
        public string InitialDomain { get; set; }
        #endregion

        void NameTypeButChecked(object sender, RoutedEventArgs e)
        {
            UpdateFullName();
        }

        string GetFullName()
        {
            // Keep-name takes priority, then the device name, then the typed text. For example,
            // with UseDeviceName true, deviceName "PC01" and InitialDomain "corp", the result is
            // the FullNameText prefix followed by "PC01.corp". A null InitialDomain concatenates
            // as empty and leaves a trailing dot.
            string name = KeepName ? cvdName : (UseDeviceName ? deviceName : NewName);
            return ManagementStrings.FullNameText() + name + "." + InitialDomain;
        }

        void SetNameTextTextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateFullName();
        }

        void UpdateFullName()
        {
            FullNameText.Text = GetFullName();
            ValidateControl();
        }

        /// <summary>
        /// Raises ValidateControlButtons only if there is a subscriber; the null check avoids a
        /// NullReferenceException when there is none.
        /// </summary>
        void ValidateControl()
        {
            if (ValidateControlButtons != null)
                ValidateControlButtons();
        }

        public event Action ValidateControlButtons;

        /// <summary>
        /// This overload has the routed-event signature so it can be attached to TextChanged.
        /// </summary>
        void ValidateControl(object sender, RoutedEventArgs e)
        {
            ValidateControl();
        }

        /// <summary>
        /// Returns a snapshot of the combo items turned into strings with ToString. Changing the
        /// returned array does not change the combo.
        /// </summary>
        static string[] ToStringCollection(ItemCollection collection)
        {
            List<string> result = new List<string>();
            foreach (var item in collection)
            {
                result.Add(item.ToString());
            }

            return result.ToArray();
        }

        static void UpdateItems(ItemCollection itemCollection, string[] items)
        {
            itemCollection.Clear();
            if (items != null)
            {
                foreach (string item in items)
                { 
                    itemCollection.Add(item);
                }
            }
        }
    }
}
