/*
 * Copies one DriverInfo into the control's text boxes through the write-only Driver property,
 * turning nullable values, timestamps and lists into display strings, with missing nullable or
 * list values shown as empty text.
 */
#pragma warning disable 1591

namespace Management.Wpf {
    using System;
    using System.Windows.Controls;
    using Ralsalia.Management.Common;
    
    
    /// <summary>
    /// DriverPropsControl
    /// </summary>
    public partial class DriverPropsControl : UserControl {
        
        /// <summary>
        /// DriverPropsControl constructor.
        /// </summary>
        public DriverPropsControl() {
            // Loads the named text boxes that the Driver setter writes to, so it has to run before
            // Driver is set.
            InitializeComponent();
        }

        /// <summary>
        /// Sets the driver's properties displayed in this control.
        /// </summary>
        public DriverInfo Driver {
            set {
                DriverInfo d = value;
                TB_ID.Text = d.DriverId.ToString();
                TB_Name.Text = d.ClassName;
                TB_GUID.Text = d.ClassGuid;
                TB_Boot.Text = d.BootCritical.HasValue ? d.BootCritical.ToString() : string.Empty;
                TB_FileName.Text = d.InfFileName;
                // Only the date part is shown, in the current culture's short date pattern, after
                // converting to local time.
                TB_Date.Text = d.Date.HasValue ? string.Format("{0:d}", d.Date.Value.ToLocalTime()) : string.Empty;
                // ImportDate is converted to local time and shown with both date and time.
                TB_ImportDate.Text = d.ImportDate.ToLocalTime().ToString();
                TB_Platform.Text = d.Platforms;
                // Splits the comma-space list onto separate lines, so "A, B" shows as A above B.
                TB_PnpIds.Text = d.PnpIds == null ? string.Empty : d.PnpIds.Replace(", ", Environment.NewLine);
                // Each folder entry is shown on its own line.
                TB_Folders.Text = d.Folders == null ? string.Empty : string.Join(Environment.NewLine, d.Folders);
                TB_Provider.Text = d.Provider;
                TB_Version.Text = d.Version;
            }
        }
    }
}
