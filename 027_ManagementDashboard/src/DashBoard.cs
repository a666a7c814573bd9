/*
 * Shows a management dashboard and fills it from values pushed in through write-only properties.
 * Each setter formats its input and writes it straight into named XAML controls. The constructor
 * groups repeated controls into arrays, and the setters walk those arrays by position, so array
 * order decides which control gets which value. Most clicks, and the Return key on the title
 * elements, raise one of the public events instead of acting here. The scaling helpers
 * (GetAxisScale, GetAxisScaleString, GetAxisLabel, ToScaleString) share the same byte thresholds,
 * so axis labels, unit text and totals agree.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Management.ClientCommon;
using Management.ClientCommon.Controls;
using Ralsalia.Common;
using Ralsalia.Common.Events;
using Ralsalia.Management.Common;
using GridLength = System.Windows.GridLength;
using GridUnitType = System.Windows.GridUnitType;
using ScaleTransform = System.Windows.Media.ScaleTransform;
using TransformGroup = System.Windows.Media.TransformGroup;
using UserControl = System.Windows.Controls.UserControl;
using Visibility = System.Windows.Visibility;

namespace Management.Dashboard {
    public partial class DashBoard : UserControl, IDashboardControl {

        public DashBoard() {
            InitializeComponent();

            // Eight hour labels per chart; the WAN setters fill slot i from Hours[i*3 + 2], so
            // only every third hour is labelled.
            uploadHoursTextBoxes = new[]
                                       {TB_DWI03, TB_DWI06, TB_DWI09, TB_DWI12, TB_DWI15, TB_DWI18, TB_DWI21, TB_DWI24};
            downloadHoursTextBoxes = new[]
                                         {TB_DWO03, TB_DWO06, TB_DWO09, TB_DWO12, TB_DWO15, TB_DWO18, TB_DWO21, TB_DWO24};
            // Slot i receives the axis label for step i (0 to 6 sixths of the maximum). The
            // download array is listed from TB_DWOG7 down to TB_DWOG1, so its index 0 is TB_DWOG7.
            uploadSizeTextBoxes = new[] {TB_DWIG0, TB_DWIG10, TB_DWIG20, TB_DWIG30, TB_DWIG40, TB_DWIG50, TB_DWIG60};
            downloadSizeTextBoxes = new[] {TB_DWOG7, TB_DWOG6, TB_DWOG5, TB_DWOG4, TB_DWOG3, TB_DWOG2, TB_DWOG1};

            desktopUpdatesLables = new[]
                                       {LB_020Value, LB_2040Value, LB_4060Value, LB_6080Value, Lb_80100Value};

            progressBars = new[] {Bar_020, Bar_2040, Bar_4060, Bar_6080, Bar_80100};

            // One grid per hour, 24 in all; the WAN setters read BytesCompressed[i] for each
            // index, so that array needs at least 24 entries unless its maximum is zero.
            uploadCompressedGrids = new[]
                                        {
                                            WI_00_CG, WI_01_CG, WI_02_CG, WI_03_CG, WI_04_CG, WI_05_CG, WI_06_CG,
                                            WI_07_CG, WI_08_CG, WI_09_CG, WI_10_CG, WI_11_CG, WI_12_CG, WI_13_CG,
                                            WI_14_CG, WI_15_CG, WI_16_CG, WI_17_CG, WI_18_CG, WI_19_CG, WI_20_CG,
                                            WI_21_CG, WI_22_CG, WI_23_CG
                                        };
            downloadCompressedGrids = new[]
                                          {
                                              WO_00_CG, WO_01_CG, WO_02_CG, WO_03_CG, WO_04_CG, WO_05_CG, WO_06_CG,
                                              WO_07_CG, WO_08_CG, WO_09_CG, WO_10_CG, WO_11_CG, WO_12_CG, WO_13_CG,
                                              WO_14_CG, WO_15_CG, WO_16_CG, WO_17_CG, WO_18_CG, WO_19_CG, WO_20_CG,
                                              WO_21_CG, WO_22_CG, WO_23_CG
                                          };

            // The loading image is loaded on Loaded rather than here, after InitializeComponent
            // has run.
            Loaded += DashBoard_Loaded;
        }

        private readonly TextBox[] uploadHoursTextBoxes;
        private readonly TextBox[] downloadHoursTextBoxes;
        private readonly TextBox[] uploadSizeTextBoxes;
        private readonly TextBox[] downloadSizeTextBoxes;
        private readonly Label[] desktopUpdatesLables;
        private readonly ProgressBar[] progressBars;
        private readonly Grid[] uploadCompressedGrids;
        private readonly Grid[] downloadCompressedGrids;
        /// <summary>
        /// Kept only so SetLicenseAlert can read it; DateTime.MinValue means no date has been set.
        /// </summary>
        private DateTime expiryDate;

        public event Action<NodeType> ControlLinkToViewAction;
        public event Action<EventType, EventSeverity> ControlLinkToEventAction;
        public event Action LinkToDownloadProgressAction;
        public event Action LinkToUploadProgressAction;
        public event Action LinkToComplianceAction;
        public event Action OnResizeRequired;

        private void DashBoard_Loaded(object sender, RoutedEventArgs e) {
            LoadGifsFromResource(pictureBoxLoadingNormal);
        }

        public int ClientCriticalCount {
            // A count of zero or less hides the button, but its text is still updated.
            set { SetEventButton(Btn_ClientCritical, value); }
        }

        public int ClientWarningCount {
            set { SetEventButton(Btn_ClientWarning, value); }
        }

        public int ClientInfoCount {
            set { SetEventButton(Btn_ClientInfo, value); }
        }

        public int ServerCriticalCount {
            set { SetEventButton(Btn_ServerCritical, value); }
        }

        public int ServerWarningCount {
            set { SetEventButton(Btn_ServerWarning, value); }
        }

        public int ServerInfoCount {
            set { SetEventButton(Btn_ServerInfo, value); }
        }

        /// <summary>
        /// Size threshold for the WAN axes: a maximum above 9999 of one unit moves the axis to the
        /// next unit (B, KB, MB, GB).
        /// </summary>
        private const int WAN_AXIS_MULTIPLIER = 9999;

        public void ResizeControl() {
            // The handler is copied to a local first, so a subscriber removed between the check
            // and the call cannot cause a null call.
            Action resizeRequired = OnResizeRequired;
            if(resizeRequired != null) {
                resizeRequired();
            }
        }

        public LicenseType LicenseType {
            set { DemoLabel.Visibility = value == LicenseType.Evaluation ? Visibility.Visible : Visibility.Collapsed; }
        }

        public bool Refreshing {
            set { Loading.Visibility = value ? Visibility.Visible : Visibility.Collapsed; }
        }

        /// <summary>
        /// The last resource whose lower-cased name contains "loadingbig" is used. If no stream
        /// comes back, the picture box keeps its current image.
        /// </summary>
        public static void LoadGifsFromResource(System.Windows.Forms.PictureBox pictureLoadingNormal) {
            Assembly assembly = Assembly.GetExecutingAssembly();
            string[] names = assembly.GetManifestResourceNames();
            string loadingBig = "";

            foreach(var name in names) {
                if(name.ToLower().Contains("loadingbig")) {
                    loadingBig = name;
                }
            }
            Stream loadingNormal = assembly.GetManifestResourceStream(loadingBig);
            if(null!=loadingNormal)
                pictureLoadingNormal.Image = System.Drawing.Image.FromStream(loadingNormal);
        }

        /// <summary>
        /// Shows "up/total". Example: 3 of 3 shows "3/3" with the connected icon, and 2 of 3 shows
        /// the disconnected icon. A total of 0 gives "0/0" with the disconnected icon, and a
        /// missing value hides both icons.
        /// </summary>
        public void SetStatusValue(int? total, int? up) {
            if(!total.HasValue || !up.HasValue) {
                Tb_Status_Value.Text = String.Empty;
                Ic_ServerConnected.Visibility = Visibility.Hidden;
                Ic_ServerDisconnected.Visibility = Visibility.Hidden;
            }
            else {
                Tb_Status_Value.Text = up + "/" + total;

                if(total != 0 && total == up) {
                    Ic_ServerConnected.Visibility = Visibility.Visible;
                    Ic_ServerDisconnected.Visibility = Visibility.Hidden;
                }
                else {
                    Ic_ServerConnected.Visibility = Visibility.Hidden;
                    Ic_ServerDisconnected.Visibility = Visibility.Visible;
                }
            }
        }

        public Dictionary<string, long> CapacityStatus {
            set {
                // All four keys must be present; the dictionary indexer throws for a missing key.
                long online = value["online"];
                long offline = value["offline"];
                long pending = value["pending"];
                long used = value["used"];

                // "used" is only displayed; the bar total counts only online, offline and pending.
                long total = online + offline + pending;

                TB_UsedValue.Content = string.Format("{0}", used);
                TB_PendingValue.Text = pending.ToString();
                TB_OnlineValue.Text = online.ToString();
                TB_OfflineValue.Text = offline.ToString();

                long units = total;
                // Row 0 is collapsed, and rows 1 to 3 take star heights in proportion to their
                // share. Example: pending 1, online 3, offline 0 gives 0.25, 0.75 and 0. A zero
                // total gives all rows zero, which avoids dividing by zero.
                Curr_Bar.RowDefinitions[0].Height = new GridLength(0, GridUnitType.Star);
                Curr_Bar.RowDefinitions[1].Height = new GridLength(units > 0 ? ((double) pending)/units : 0, GridUnitType.Star);
                Curr_Bar.RowDefinitions[2].Height = new GridLength(units > 0 ? ((double) online)/units : 0, GridUnitType.Star);
                Curr_Bar.RowDefinitions[3].Height = new GridLength(units > 0 ? ((double) offline)/units : 0 , GridUnitType.Star);

                TB_TotalNo.Text = units.ToString();

                // The license alert is refreshed here, not in ExpiryDate, so a new expiry date
                // shows in the alert only after the next capacity update.
                SetLicenseAlert();
            }
        }

        private void SetLicenseAlert() {
            // True only when a date has been set and lies after the current UTC time; MaxValue
            // counts as in the future. When true the alert is hidden, so it shows for no date or a
            // past date.
            bool licenseExpired = expiryDate != DateTime.MinValue && expiryDate > DateTime.UtcNow;

            Ic_Alert.Visibility = licenseExpired ? Visibility.Hidden : Visibility.Visible;
        }

        public DateTime ExpiryDate {
            set {
                expiryDate = value;
                if(value == DateTime.MinValue) {
                    TB_Expiry.Content = ManagementStrings.MissingLicense();
                }
                else if(value == DateTime.MaxValue) {
                    TB_Expiry.Content = ManagementStrings.PerpetualLicense();
                }
                else {
                    // The date is compared with UTC now and shown in local time.
                    if(value > DateTime.UtcNow)
                        TB_Expiry.Content = ManagementStrings.Expires(value.ToLocalTime());
                    else
                        TB_Expiry.Content = ManagementStrings.Expired(value.ToLocalTime());
                }
            }
        }

        public double ComplianceValue {
            set {
                TB_ComValue.Text = ToPercent(value);
                // The needle's RenderTransform must be a TransformGroup whose third child is a
                // RotateTransform; otherwise the cast throws.
                TransformGroup transformGroup = (TransformGroup) C_Needel.RenderTransform;
                // Maps 0 to 100 percent onto a half-turn: 50 gives 90 degrees and 100 gives 180.
                double angle = value / 100 * 180;
                ((RotateTransform) transformGroup.Children[2]).Angle = angle;
            }
        }
        public double DPValue {
            set {
                TB_DPValue.Text = ToPercent(value);
                TransformGroup transformGroup = (TransformGroup) Needel.RenderTransform;
                double angle = value / 100 * 180;
                ((RotateTransform) transformGroup.Children[2]).Angle = angle;
            }
        }


        public int DesktopUpdatesTotalReady {
            set { TB_ReadyValue.Text = value.ToString(); }
        }

        /// <summary>
        /// The array needs at least as many entries as the five labels and bars.
        /// </summary>
        public int[] DesktopUpdates {
            set {
                for(int i = 0; i < desktopUpdatesLables.Length; i++) {
                    desktopUpdatesLables[i].Content = value[i].ToString();
                }

                // Bars are scaled against the largest bucket, so the largest fills 100. Example:
                // [2,4,8,0,0] gives 25, 50, 100, 0, 0 and a total of 14. If every entry is zero or
                // less, all bars are set to 0.
                int maxValue = GetMaxValue(value);
                int totalValue = GetSum(value);
                if(maxValue != 0) {
                    for(int i = 0; i < progressBars.Length; i++) {
                        progressBars[i].Value = 100d * value[i] / maxValue;
                    }
                }
                else {
                    for(int i = 0; i < progressBars.Length; i++) {
                        progressBars[i].Value = 0;
                    }
                }
                TB_TotalValue.Text = totalValue.ToString();
            }
        }

        public WanStats UploadWanStat {
            set {
                TB_DWITotalValue.Text = ToScaleString(value.Total);
                TB_DWIAvgValue.Text = ToScaleString(value.Average);
                TB_DWIPeakValue.Text = ToScaleString(value.Peak);

                // The axis is scaled against the busiest hour. When that is zero, 60 is used for
                // the labels, giving 0,10,...,60 under the "MB" unit text.
                long maxValue = GetMaxValue(value.BytesCompressed);
                long scale = maxValue;
                long multi = scale == 0 ? 60 : scale;
                for(int i = 0; i < uploadSizeTextBoxes.Length; i++) {
                    uploadSizeTextBoxes[i].Text = GetAxisLabel(multi, i);
                }
                LB_DWIGb.Text = GetAxisScaleString(scale, WAN_AXIS_MULTIPLIER);
                for(int i = 0; i < uploadHoursTextBoxes.Length; i++) {
                    // Trailing spaces pad the hour text.
                    uploadHoursTextBoxes[i].Text = HourFormat(value.Hours[i*3 + 2].ToLocalTime()) + "  ";
                }

                for(int i = 0; i < uploadCompressedGrids.Length; i++) {
                    // The busiest hour gets a full column: row 1 takes val and row 0 the rest of
                    // 100. When scale is zero, BytesCompressed is never indexed, so a null array
                    // is tolerated here.
                    double val = scale == 0 ? 0 : 100d * value.BytesCompressed[i] / scale;
                    uploadCompressedGrids[i].RowDefinitions[0].Height = new GridLength(100 - val, GridUnitType.Star);
                    uploadCompressedGrids[i].RowDefinitions[1].Height = new GridLength(val, GridUnitType.Star);
                }
            }
        }

        /// <summary>
        /// Same as UploadWanStat, applied to the download controls.
        /// </summary>
        public WanStats DownloadWanStat {
            set {
                TB_DWOTotalValue.Text = ToScaleString(value.Total);
                TB_DWOAvgValue.Text = ToScaleString(value.Average);
                TB_DWOPeakValue.Text = ToScaleString(value.Peak);

                long maxValue = GetMaxValue(value.BytesCompressed);
                long scale = maxValue;
                long multi = scale == 0 ? 60 : scale;
                for(int i = 0; i < downloadSizeTextBoxes.Length; i++) {
                    downloadSizeTextBoxes[i].Text = GetAxisLabel(multi, i);
                }
                LB_DWOGb.Text = GetAxisScaleString(scale, WAN_AXIS_MULTIPLIER);
                for(int i = 0; i < downloadHoursTextBoxes.Length; i++) {
                    downloadHoursTextBoxes[i].Text = HourFormat(value.Hours[i*3 + 2].ToLocalTime()) + "  ";
                }

                for(int i = 0; i < downloadCompressedGrids.Length; i++) {
                    double val = scale == 0 ? 0 : 100d * value.BytesCompressed[i] / scale;
                    downloadCompressedGrids[i].RowDefinitions[0].Height = new GridLength(100 - val, GridUnitType.Star);
                    downloadCompressedGrids[i].RowDefinitions[1].Height = new GridLength(val, GridUnitType.Star);
                }
            }
        }

        private static void SetEventButton(ContentControl button, int value) {
            button.Visibility = value > 0 ? Visibility.Visible : Visibility.Hidden;
            button.Content = value.ToString();
        }

        /// <summary>
        /// Chooses the unit by integer division, so values are truncated. With multiplier 9999,
        /// 9999 gives "B", and 10,000,000 gives "KB" because 10,000,000/1024 = 9765. Zero returns
        /// "MB", unlike GetAxisScale, which returns 1 for zero.
        /// </summary>
        public static string GetAxisScaleString(long max, long multiplier) {
            if(max == 0) {
                return "MB";
            }
            if(max <= multiplier) {
                return "B";
            }
            if((max/1024) <= multiplier) {
                return "KB";
            }
            if((max/(1024*1024)) <= multiplier) {
                return "MB";
            }
            return "GB";
        }

        /// <summary>
        /// Returns the divisor that matches the unit from GetAxisScaleString for every nonzero max;
        /// 1024*1024*1024 still fits in an int.
        /// </summary>
        public static int GetAxisScale(long max, long multiplier) {
            if(max <= multiplier) {
                return 1;
            }
            if((max/1024) <= multiplier) {
                return 1024;
            }
            if((max/(1024*1024)) <= multiplier) {
                return (1024*1024);
            }
            return (1024*1024*1024);
        }

        /// <summary>
        /// Step i of six between zero and max, in the chosen unit, rounded to a whole number.
        /// Example: max 50,000 has scale 1024, so i = 3 gives 24 and i = 6 gives 49.
        /// </summary>
        public static string GetAxisLabel(long max, int i) {
            int scale = GetAxisScale(max, WAN_AXIS_MULTIPLIER);
            if(i != 0) {
                return string.Format("{0:0}", (double) max/scale/6*i);
            }
            return 0.ToString();
        }
        private static string ToPercent(double val) {
            return string.Format("{0:0.00}", val) + " %";
        }

        /// <summary>
        /// Uses 1024 as the threshold. Example: 1500 bytes is over 1024, and 1500/1024 is 1, so it
        /// shows "1.46 KB". Zero shows "0.00 MB" because the divisor is 1 while the unit text is
        /// "MB".
        /// </summary>
        public static string ToScaleString(long total) {
            string scale = GetAxisScaleString(total, 1024);
            int multi = GetAxisScale(total, 1024);
            double val = total/(double) multi;
            return string.Format("{0:0.00}", val) + " " + scale;
        }

        /// <summary>
        /// The result starts at zero, so negative entries never become the maximum.
        /// </summary>
        private static int GetMaxValue(int[] value) {
            int maxValue = 0;
            for(int i = 0; i < value.Length; i++) {
                if(value[i] > maxValue) {
                    maxValue = value[i];
                }
            }
            return maxValue;
        }

        private static int GetSum(IEnumerable<int> value) {
            int totalValue = 0;
            foreach(int i in value) {
                totalValue += i;
            }
            return totalValue;
        }

        /// <summary>
        /// A null array counts as a maximum of zero, which the WAN setters rely on to skip
        /// indexing.
        /// </summary>
        private static long GetMaxValue(long[] value) {
            if(value == null)
                return 0;
            long maxValue = 0;
            for(int i = 0; i < value.Length; i++) {
                if(value[i] > maxValue) {
                    maxValue = value[i];
                }
            }
            return maxValue;
        }

        private static string HourFormat(DateTime time) {
            // A culture whose short time pattern contains 'h' uses a 12-hour clock, so it gets
            // "hh:mm" with no AM/PM marker. For example, 15:00 shows as "03:00"; other cultures
            // get 24-hour "HH:mm".
            string format = Thread.CurrentThread.CurrentCulture.DateTimeFormat.ShortTimePattern;
            if(format == null || format.Contains("h")) {
                return time.ToString("hh:mm");
            }
            else {
                return time.ToString("HH:mm");
            }
        }

        private void InvokeLinkToUploadProgressAction() {
            Action linkToWANAction = LinkToUploadProgressAction;
            if(linkToWANAction != null) {
                linkToWANAction();
            }
        }

        private void InvokeLinkToDownloadProgressAction() {
            Action linkToWANAction = LinkToDownloadProgressAction;
            if(linkToWANAction != null) {
                linkToWANAction();
            }
        }

        private void InvokeLinkToComplianceAction() {
            Action linkToWANAction = LinkToComplianceAction;
            if(linkToWANAction != null) {
                linkToWANAction();
            }
        }

        /// <summary>
        /// A click or Return on the system-status title asks the host to open the Event view.
        /// </summary>
        private void TB_TitleSystemStatus_MouseDown(object sender, MouseButtonEventArgs e) {
            if(ControlLinkToViewAction != null) {
                ControlLinkToViewAction(NodeType.Event);
            }
        }

        private void TB_TitleSystemStatus_KeyDown(object sender, KeyEventArgs e) {
            // Only the Return key acts, mirroring the mouse handler for keyboard users.
            if(e.Key != Key.Return)
                return;
            if(ControlLinkToViewAction != null) {
                ControlLinkToViewAction(NodeType.Event);
            }
        }

        private void TB_Pending_MouseDown(object sender, MouseButtonEventArgs e) {
            if(ControlLinkToViewAction != null) {
                ControlLinkToViewAction(NodeType.Pending);
            }
        }

        private void TB_Pending_KeyDown(object sender, KeyEventArgs e) {
            if(e.Key != Key.Return)
                return;
            if(ControlLinkToViewAction != null) {
                ControlLinkToViewAction(NodeType.Pending);
            }
        }


        private void UP_Title_MouseDown(object sender, MouseButtonEventArgs e) {
            InvokeLinkToUploadProgressAction();
        }

        private void UP_Title_KeyDown(object sender, KeyEventArgs e) {
            if(e.Key != Key.Return)
                return;
            InvokeLinkToUploadProgressAction();
        }

        private void DP_Title_MouseDown(object sender, MouseButtonEventArgs e) {
            InvokeLinkToDownloadProgressAction();
        }

        private void DP_Title_KeyDown(object sender, KeyEventArgs e) {
            if(e.Key != Key.Return)
                return;
            InvokeLinkToDownloadProgressAction();
        }

        /// <summary>
        /// Scales the layout evenly. The first child of LayoutRoot's LayoutTransform group must be
        /// a ScaleTransform.
        /// </summary>
        public void SetResolution(double counter) {
            ((ScaleTransform) ((TransformGroup) LayoutRoot.LayoutTransform).Children[0]).ScaleX = counter;
            ((ScaleTransform) ((TransformGroup) LayoutRoot.LayoutTransform).Children[0]).ScaleY = counter;
        }

        /// <summary>
        /// Each event button reports its own source and severity; with no subscriber the click does
        /// nothing.
        /// </summary>
        private void Server_Info_Click(object sender, RoutedEventArgs e) {
            if(ControlLinkToEventAction == null)
                return;
            ControlLinkToEventAction(EventType.Server, EventSeverity.Info);
        }

        private void Server_Warn_Click(object sender, RoutedEventArgs e) {
            if(ControlLinkToEventAction == null)
                return;
            ControlLinkToEventAction(EventType.Server, EventSeverity.Warning);
        }

        private void Server_Critical_Click(object sender, RoutedEventArgs e) {
            if(ControlLinkToEventAction == null)
                return;
            ControlLinkToEventAction(EventType.Server, EventSeverity.Critical);
        }

        private void Client_Info_Click(object sender, RoutedEventArgs e) {
            if(ControlLinkToEventAction == null)
                return;
            ControlLinkToEventAction(EventType.Clients, EventSeverity.Info);
        }

        private void Client_Warn_Click(object sender, RoutedEventArgs e) {
            if(ControlLinkToEventAction == null)
                return;
            ControlLinkToEventAction(EventType.Clients, EventSeverity.Warning);
        }

        private void Client_Critical_Click(object sender, RoutedEventArgs e) {
            if(ControlLinkToEventAction == null)
                return;
            ControlLinkToEventAction(EventType.Clients, EventSeverity.Critical);
        }

        private void Com_Title_MouseDown(object sender, MouseButtonEventArgs e) {
            InvokeLinkToComplianceAction();
        }

        private void Com_Title_KeyDown(object sender, KeyEventArgs e) {
            if(e.Key != Key.Return)
                return;
            InvokeLinkToComplianceAction();
        }

        /// <summary>
        /// Disposes the WinForms picture box and its host, then sets the fields to null so a second
        /// call does nothing.
        /// </summary>
        public void Dispose() {
            if(null != pictureBoxLoadingNormal) {
                pictureBoxLoadingNormal.Dispose();
                pictureBoxLoadingNormal = null;
            }
            if(null != loadingNormalPictureHost) {
                loadingNormalPictureHost.Dispose();
                loadingNormalPictureHost = null;
            }
        }

        public event Action OnRefresh;

        /// <summary>
        /// Uses the same local-copy pattern as the other raisers before calling subscribers.
        /// </summary>
        private void InvokeOnRefresh() {
            Action onRefresh = OnRefresh;
            if(onRefresh != null) {
                onRefresh();
            }
        }

        public event Action OnCopy;

        private void InvokeOnCopy() {
            Action onCopy = OnCopy;
            if(onCopy != null) {
                onCopy();
            }
        }
        /// <summary>
        /// The value is accepted and ignored.
        /// </summary>
        public string ViewName {
            set {}
        }
    }
}
