/*
 * Defines an abstract list view of ManagementCvdInfo rows: the column definitions that turn one
 * item into cell text, and for some columns an icon or progress value, plus two comparers keyed on
 * PvdId and four events that derived views raise for chosen rows. Each column passes an
 * ElementProperties key, an optional width and its visibility to its base class, formats one or
 * more fields of the item in InnerCalculatePresentedString, and rebuilds itself in Clone. Many
 * columns show empty text for a null, zero or DateTime.MinValue field. Handlers attach through
 * explicit event accessors that keep them in private delegate fields. The protected On... methods
 * and RowDefaultAction read those fields and invoke them with the selected items or the activated
 * row.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Management.ClientCommon;
using Management.ClientCommon.Views;
using Ralsalia.Common;
using Ralsalia.Common.Resources;
using Ralsalia.Common.Resources.DisplayEnums;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.ClientLogic.Presentation;
using Ralsalia.Management.Common;

namespace Ralsalia.Management.ClientLogic.Views
{
    /// <summary>
    /// Derived views raise the events by calling the protected On... methods, which are the only
    /// code here that reads the handler fields apart from RowDefaultAction.
    /// </summary>
    public abstract class CVDListViewBase : StandardListView<ManagementCvdInfo>, ICVDListViewBase
    {
        #region Actions

        /// <summary>
        /// Backing delegates for the four events below. Each stays null until a handler is added
        /// and returns to null once the last handler is removed, so every invoking method checks
        /// for null first.
        /// </summary>
        private Action<IList<ManagementCvdInfo>> removeAction;
        private Action<ManagementCvdInfo> showPropertiesAction;
        private Action<IList<ManagementCvdInfo>> viewHistoryAction;
        private Action<IList<ManagementCvdInfo>> moveVolumeAction;

        /// <summary>
        /// Explicit accessors combine and remove handlers on the private fields with += and -=, so
        /// this class can invoke the delegates directly from its protected methods. Adding the same
        /// handler twice makes it run twice.
        /// </summary>
        public event Action<IList<ManagementCvdInfo>> RemoveAction
        {
            add { removeAction += value; }
            remove { removeAction -= value; }
        }

        public event Action<ManagementCvdInfo> ShowPropertiesAction
        {
            add { showPropertiesAction += value; }
            remove { showPropertiesAction -= value; }
        }

        public event Action<IList<ManagementCvdInfo>> ViewHistoryAction
        {
            add { viewHistoryAction += value; }
            remove { viewHistoryAction -= value; }
        }

        public event Action<IList<ManagementCvdInfo>> MoveVolumeAction
        {
            add { moveVolumeAction += value; }
            remove { moveVolumeAction -= value; }
        }

        #endregion

        #region Columns

        /// <summary>
        /// The column classes carry [Serializable] so their settings can be serialized together
        /// with other column data of the base types.
        /// </summary>
        [Serializable]
        public class FileCountColumn : GenericColumnInfo<ManagementCvdInfo>
        {
            /// <summary>
            /// This constructor overload takes no width, so the base class decides the column size.
            /// </summary>
            public FileCountColumn(bool visible)
                : base(ElementProperties.CVD_FILE_COUNT, visible) {}

            /// <summary>
            /// Int32 formatting of PvdFileCount, so a count of zero shows as "0" and not as empty
            /// text.
            /// </summary>
            protected override string InnerCalculatePresentedString(ManagementCvdInfo item)
            {
                return item.PvdFileCount.ToString();
            }


            /// <summary>
            /// Clone passes the current Visible flag to the constructor and copies DisplayName and
            /// Size, so a cloned column keeps the user's header text and width.
            /// </summary>
            public override ColumnInfo Clone()
            {
                return new FileCountColumn(Visible) { DisplayName = DisplayName, Size = Size };
            }
        }

        /// <summary>
        /// The ID column derives from IDColumnInfo and its constructor takes no visibility flag.
        /// </summary>
        [Serializable]
        public class IdColumn : IDColumnInfo<ManagementCvdInfo>
        {
            public IdColumn()
                : base(ElementProperties.CVD_ID) {}

            protected override string InnerCalculatePresentedString(ManagementCvdInfo item)
            {
                return item.PvdId.ToString();
            }


            /// <summary>
            /// With no visibility parameter on the constructor, Clone copies Visible through the
            /// object initializer together with DisplayName and Size.
            /// </summary>
            public override ColumnInfo Clone()
            {
                return new IdColumn { DisplayName = DisplayName, Size = Size, Visible = Visible };
            }
        }

        [Serializable]
        public class MachineVersionColumn : GenericColumnInfo<ManagementCvdInfo>
        {
            public MachineVersionColumn(bool visible)
                : base(ElementProperties.CVD_MACHINE_VERSION, visible) {}

            protected override string InnerCalculatePresentedString(ManagementCvdInfo item)
            {
                // A null MachineVersion gives an empty cell; any other value is shown through its
                // own ToString.
                if (item.MachineVersion != null)
                    return item.MachineVersion.ToString();

                return string.Empty;
            }


            public override ColumnInfo Clone()
            {
                return new MachineVersionColumn(Visible) { DisplayName = DisplayName, Size = Size };
            }
        }

        /// <summary>
        /// Content comparer that keeps the equality logic of DefaultContentComparer and only
        /// changes hashing. Rows with the same PvdId fall into the same hash bucket, and the base
        /// comparison then decides whether their contents match.
        /// </summary>
        public class ManagementCvdInfoContentComparer : DefaultContentComparer<ManagementCvdInfo>
        {
            public ManagementCvdInfoContentComparer(IListView<ManagementCvdInfo> view)
                : base(view)
            {
            }

            /// <summary>
            /// The hash comes from PvdId alone, so changes to other fields do not change where an
            /// item hashes.
            /// </summary>
            public override int GetHashCode(ManagementCvdInfo obj)
            {
                return obj.PvdId.GetHashCode();
            }
        }

        /// <summary>
        /// Identity comparer that treats two items as the same CVD when their PvdId values are
        /// equal, whatever their other fields hold.
        /// </summary>
        public class ManagementCvdInfoIdentityComparer : IIdentityComparer<ManagementCvdInfo>
        {
            public bool Equals(ManagementCvdInfo x, ManagementCvdInfo y)
            {
                // Two nulls count as equal and exactly one null counts as unequal, so PvdId is
                // only read when both items are present.
                if (x == null && y == null)
                    return true;
                if (x == null || y == null)
                    return false;

                return x.PvdId.Equals(y.PvdId);
            }

            /// <summary>
            /// The identity hash is the Id of PvdId as a long. Equal ids always give equal hashes,
            /// which matches Equals above.
            /// </summary>
            public long GetHashCode(ManagementCvdInfo obj)
            {
                return obj.PvdId.Id;
            }
        }

        [Serializable]
        public class NameColumn : GenericColumnInfo<ManagementCvdInfo>
        {
            public NameColumn(bool visible)
                : base(ElementProperties.CVD_NAME, 130, visible) {}

            protected override string InnerCalculatePresentedString(ManagementCvdInfo item)
            {
                // A null Name gives an empty cell, so sorting and filtering never see a null
                // string.
                return item.Name ?? string.Empty;
            }


            public override ColumnInfo Clone()
            {
                return new NameColumn(Visible) { DisplayName = DisplayName, Size = Size };
            }
        }

        [Serializable]
        public class PolicyColumn : GenericColumnInfo<ManagementCvdInfo>
        {
            /// <summary>
            /// Filtering this column works on the policy name and the policy version, not on the
            /// single CVD_POLICY key the column is built with.
            /// </summary>
            private readonly ElementProperties[] filterProperties = {ElementProperties.CVD_POLICY_NAME, ElementProperties.CVD_POLICY_VERSION};

            public PolicyColumn(bool visible)
                : base(ElementProperties.CVD_POLICY, 200, visible) {}

            protected override string InnerCalculatePresentedString(ManagementCvdInfo item)
            {
                // The cell shows only PolicyName, while the filter also covers the version listed
                // in filterProperties.
                return item.PolicyName ?? string.Empty;
            }

            public override ElementProperties[] FilterProperties
            {
                get { return filterProperties; }
            }


            public override ColumnInfo Clone()
            {
                return new PolicyColumn(Visible) { DisplayName = DisplayName, Size = Size };
            }
        }

        [Serializable]
        public class ActualBIColumn : GenericColumnInfo<ManagementCvdInfo>
        {
            /// <summary>
            /// As in PolicyColumn, filtering works on the separate name and version properties of
            /// the actual base image.
            /// </summary>
            private readonly ElementProperties[] filterProperties = { ElementProperties.CVD_ACTUAL_BASE_IMAGE_NAME, ElementProperties.CVD_ACTUAL_BASE_IMAGE_VERSION };

            public ActualBIColumn(bool visible)
                : base(ElementProperties.CVD_ACTUAL_BASE_IMAGE, 200, visible) { }

            protected override string InnerCalculatePresentedString(ManagementCvdInfo item)
            {
                // A null ActualBaseImage gives an empty cell; ComplianceColumn below uses the same
                // null to hide its value.
                return item.ActualBaseImage ?? string.Empty;
            }

            public override ElementProperties[] FilterProperties
            {
                get { return filterProperties; }
            }


            public override ColumnInfo Clone()
            {
                return new ActualBIColumn(Visible) { DisplayName = DisplayName, Size = Size };
            }
        }

        /// <summary>
        /// Size column based on ByteCountColumn, whose CalculateValue turns a raw byte count into
        /// display text.
        /// </summary>
        [Serializable]
        public class SizeColumn : ByteCountColumn<ManagementCvdInfo>
        {
            public SizeColumn(bool visible)
                : base(ElementProperties.CVD_SIZE, 100, visible) {}

            protected override string InnerCalculatePresentedString(ManagementCvdInfo item)
            {
                // A byte count of zero gives an empty cell and not a formatted zero. For example,
                // PvdByteCount 0 shows nothing, and any other value goes to CalculateValue.
                if (item.PvdByteCount == 0) return string.Empty;

                return CalculateValue(item.PvdByteCount);
            }


            public override ColumnInfo Clone()
            {
                return new SizeColumn(Visible) { DisplayName = DisplayName, Size = Size };
            }
        }

        [Serializable]
        public class UploadTimeColumn : GenericColumnInfo<ManagementCvdInfo>
        {
            public UploadTimeColumn(bool visible)
                : base(ElementProperties.CVD_UPLOAD_TIME, 120, visible) {}

            protected override string InnerCalculatePresentedString(ManagementCvdInfo item)
            {
                // DateTime.MinValue stands for no upload time and shows as empty. Any other value
                // is converted to local time and formatted with the current culture's default
                // pattern.
                if (!item.LastUploadTime.Equals(DateTime.MinValue))
                    return item.LastUploadTime.ToLocalTime().ToString();

                return string.Empty;
            }


            public override ColumnInfo Clone()
            {
                return new UploadTimeColumn(Visible) { DisplayName = DisplayName, Size = Size };
            }
        }

        [Serializable]
        public class DeviceConnectedColumn : GenericColumnInfo<ManagementCvdInfo>
        {
            private readonly ElementProperties[] filterProperties = { ElementProperties.CVD_CONTAINER_CONNECTION_STATE };

            public DeviceConnectedColumn(bool visible)
                : base(ElementProperties.CVD_CONTAINER_CONNECTION_STATE, visible)
            {
                // DisplayIcon sets the header icon; CalculatePresentedIcon below picks the icon
                // for each row.
                DisplayIcon = IconsList.CVD_CONNECTION_STATE;
            }

            public override ElementProperties[] FilterProperties { get { return filterProperties; } }

            public override object CalculatePresentedIcon(object item)
            {
                ManagementCvdInfo cvdInfo = (ManagementCvdInfo)item;
                // Attributes is read as a ContainerState; only Connected counts as connected, and
                // every other state shows one of the two disconnected icons.
                if (((ContainerState) cvdInfo.Attributes).Equals(ContainerState.Connected))
                {
                    // Within each connection state, a container mode other than Resumed picks the
                    // suspended variant, so there are four icons in all.
                    return cvdInfo.ContainerState == (int)ContainerMode.Resumed
                        ? IconsList.CVD_CONNECTED
                        : IconsList.CVD_CONNECTED_SUSPENDED;
                }
                return cvdInfo.ContainerState == (int)ContainerMode.Resumed
                    ? IconsList.CVD_DISCONNECTED
                    : IconsList.CVD_DISCONNECTED_SUSPENDED;
            }

            /// <summary>
            /// Declaring the column as an Icon column makes CalculatePresentedIcon supply the
            /// cell's picture, while the text from InnerCalculatePresentedString is kept for
            /// sorting and filtering.
            /// </summary>
            public override ColumnType ColumnType { get { return ColumnType.Icon; } }
            
            protected override string InnerCalculatePresentedString(ManagementCvdInfo item)
            {
                // The text form uses the enum name of Attributes, with the localized suspended
                // word added when the container mode is not Resumed, so filtering and sorting by
                // text keep active and suspended rows apart.
                var res = ((ContainerState) item.Attributes).ToString();
                if (item.ContainerState != (int) ContainerMode.Resumed)
                    res += " " + ManagementStrings.suspended();

                return res;
            }

            public override ColumnInfo Clone()
            {
                return new DeviceConnectedColumn(Visible) { DisplayName = DisplayName, Size = Size };
            }
        }

        /// <summary>
        /// Alarm column shown as an icon. Its filter uses CVD_ALARM_STATE, the same key the column
        /// is built with.
        /// </summary>
        [Serializable]
        public class CVDAlarmColumn : GenericColumnInfo<ManagementCvdInfo>
        {
            private readonly ElementProperties[] filterProperties = { ElementProperties.CVD_ALARM_STATE };

            public CVDAlarmColumn(bool visible)
                : base(ElementProperties.CVD_ALARM_STATE, visible)
            {
                DisplayIcon = IconsList.CVD_ALARM_STATE;
            }

            public override ElementProperties[] FilterProperties { get { return filterProperties; } }

            public override object CalculatePresentedIcon(object item)
            {
                ManagementCvdInfo cvdInfo = (ManagementCvdInfo)item;

                // When no alarm is set the icon is null, so the cell stays blank; only a set alarm
                // shows CVD_ALARM_ON.
                if (cvdInfo.AlarmTriggered == false)
                    return null;
                

                return IconsList.CVD_ALARM_ON;
            }

            public override ColumnType ColumnType { get { return ColumnType.Icon; } }

            /// <summary>
            /// The text form gives localized on and off strings, so rows can still be filtered and
            /// sorted by alarm state even though the cell shows only an icon.
            /// </summary>
            protected override string InnerCalculatePresentedString(ManagementCvdInfo item)
            {
                if (!item.AlarmTriggered)
                    return ManagementStrings.AlarmOff();
                else
                    return ManagementStrings.AlarmOn();
            }

            public override ColumnInfo Clone()
            {
                return new CVDAlarmColumn(Visible) { DisplayName = DisplayName, Size = Size };
            }
        }

        /// <summary>
        /// This column and CvdUserNameColumn both show Username; they differ only in the
        /// ElementProperties key, CVD_CONTAINER_USERNAME here.
        /// </summary>
        [Serializable]
        public class DeviceUserNameColumn : GenericColumnInfo<ManagementCvdInfo>
        {
            public DeviceUserNameColumn(bool visible)
                : base(ElementProperties.CVD_CONTAINER_USERNAME, 160, visible) {}

            protected override string InnerCalculatePresentedString(ManagementCvdInfo item)
            {
                return item.Username ?? string.Empty;
            }


            public override ColumnInfo Clone()
            {
                return new DeviceUserNameColumn(Visible) { DisplayName = DisplayName, Size = Size };
            }
        }

        /// <summary>
        /// Same text as DeviceUserNameColumn, but registered under CVD_USERNAME, so it appears as a
        /// separate column with its own key.
        /// </summary>
        [Serializable]
        public class CvdUserNameColumn : GenericColumnInfo<ManagementCvdInfo>
        {
            public CvdUserNameColumn(bool visible)
                : base(ElementProperties.CVD_USERNAME, 160, visible) { }

            protected override string InnerCalculatePresentedString(ManagementCvdInfo item)
            {
                return item.Username ?? string.Empty;
            }


            public override ColumnInfo Clone()
            {
                return new CvdUserNameColumn(Visible) { DisplayName = DisplayName, Size = Size };
            }
        }

        [Serializable]
        public class DeviceClientStatusColumn : GenericColumnInfo<ManagementCvdInfo>
        {
            public DeviceClientStatusColumn(bool visible)
                : base(ElementProperties.CVD_CONTAINER_CLIENT_STATUS, 120, visible) {}

            protected override string InnerCalculatePresentedString(ManagementCvdInfo item)
            {
                // A missing Status gives an empty cell, so Status.State is only read when Status
                // is present.
                if (item.Status != null)
                {
                    // State is cast to DesktopState and sent, together with the VerifyingDownload
                    // flag, to DesktopStateString, which builds the localized status text.
                    return DesktopStateString.GetDesktopStateString(
                        (DesktopState) item.Status.State,
                        item.Status.VerifyingDownload);
                }

                return string.Empty;
            }


            public override ColumnInfo Clone()
            {
                return new DeviceClientStatusColumn(Visible) { DisplayName = DisplayName, Size = Size };
            }
        }

        [Serializable]
        public class DeviceOperationProgressColumn : GenericColumnInfo<ManagementCvdInfo>
        {
            public DeviceOperationProgressColumn(bool visible)
                : base(ElementProperties.CVD_CONTAINER_OPERATION_PROGRESS, 120, visible) {}

            /// <summary>
            /// A ProgressBar column takes its bar value from CalculatePresentedIcon and not from an
            /// image.
            /// </summary>
            public override ColumnType ColumnType
            {
                get { return ColumnType.ProgressBar; }
            }

            /// <summary>
            /// Returns OperationProgress itself, boxed as an object, as the bar value.
            /// </summary>
            public override object CalculatePresentedIcon(object item)
            {
                ManagementCvdInfo cvdInfo = (ManagementCvdInfo) item;
                return cvdInfo.OperationProgress;
            }

            protected override string InnerCalculatePresentedString(ManagementCvdInfo item)
            {
                // The text form appends a percent sign to the raw number, so a progress of 42
                // reads "42%".
                return item.OperationProgress + "%";
            }


            public override ColumnInfo Clone()
            {
                return new DeviceOperationProgressColumn(Visible) { DisplayName = DisplayName, Size = Size };
            }
        }

        [Serializable]
        public class DeviceDownloadTotalByteCountColumn : ByteCountColumn<ManagementCvdInfo>
        {
            public DeviceDownloadTotalByteCountColumn(bool visible)
                : base(ElementProperties.CVD_CONTAINER_DOWNLOAD_TOTAL_BYTE_COUNT, visible) {}

            protected override string InnerCalculatePresentedString(ManagementCvdInfo item)
            {
                // Unlike SizeColumn, a zero byte count is not turned into empty text here; every
                // value, zero included, goes to CalculateValue.
                return CalculateValue(item.DownloadTotalByteCount);
            }


            public override ColumnInfo Clone()
            {
                return new DeviceDownloadTotalByteCountColumn(Visible) { DisplayName = DisplayName, Size = Size };
            }
        }

        /// <summary>
        /// Bytes already downloaded, formatted by CalculateValue with no special case for zero.
        /// </summary>
        [Serializable]
        public class DeviceDownloadTotalByteDoneColumn : ByteCountColumn<ManagementCvdInfo>
        {
            public DeviceDownloadTotalByteDoneColumn(bool visible)
                : base(ElementProperties.CVD_CONTAINER_DOWNLOAD_TOTAL_BYTE_DONE, visible) {}

            protected override string InnerCalculatePresentedString(ManagementCvdInfo item)
            {
                return CalculateValue(item.DownloadTotalByteDone);
            }


            public override ColumnInfo Clone()
            {
                return new DeviceDownloadTotalByteDoneColumn(Visible) { DisplayName = DisplayName, Size = Size };
            }
        }

        [Serializable]
        public class DeviceDownloadTotalFileCountColumn : GenericColumnInfo<ManagementCvdInfo>
        {
            public DeviceDownloadTotalFileCountColumn(bool visible)
                : base(ElementProperties.CVD_CONTAINER_DOWNLOAD_TOTAL_FILE_COUNT, 65, visible) {}

            protected override string InnerCalculatePresentedString(ManagementCvdInfo item)
            {
                // File counts are shown with Int32 formatting, so zero reads "0".
                return item.DownloadTotalCount.ToString();
            }


            public override ColumnInfo Clone()
            {
                return new DeviceDownloadTotalFileCountColumn(Visible) { DisplayName = DisplayName, Size = Size };
            }
        }

        [Serializable]
        public class DeviceDownloadTotalFileDoneColumn : GenericColumnInfo<ManagementCvdInfo>
        {
            public DeviceDownloadTotalFileDoneColumn(bool visible)
                : base(ElementProperties.CVD_CONTAINER_DOWNLOAD_TOTAL_FILE_DONE, 65, visible) {}

            protected override string InnerCalculatePresentedString(ManagementCvdInfo item)
            {
                return item.DownloadTotalDone.ToString();
            }


            public override ColumnInfo Clone()
            {
                return new DeviceDownloadTotalFileDoneColumn(Visible) { DisplayName = DisplayName, Size = Size };
            }
        }

        /// <summary>
        /// Upload byte totals use an explicit width of 65; the upload bytes-done column below
        /// leaves the width to the base class.
        /// </summary>
        [Serializable]
        public class DeviceUploadTotalByteCountColumn : ByteCountColumn<ManagementCvdInfo>
        {
            public DeviceUploadTotalByteCountColumn(bool visible)
                : base(ElementProperties.CVD_CONTAINER_UPLOAD_TOTAL_BYTE_COUNT, 65, visible) {}

            protected override string InnerCalculatePresentedString(ManagementCvdInfo item)
            {
                return CalculateValue(item.UploadTotalByteCount);
            }


            public override ColumnInfo Clone()
            {
                return new DeviceUploadTotalByteCountColumn(Visible) { DisplayName = DisplayName, Size = Size };
            }
        }

        [Serializable]
        public class DeviceUploadTotalByteDoneColumn : ByteCountColumn<ManagementCvdInfo>
        {
            public DeviceUploadTotalByteDoneColumn(bool visible)
                : base(ElementProperties.CVD_CONTAINER_UPLOAD_TOTAL_BYTE_DONE, visible) {}

            protected override string InnerCalculatePresentedString(ManagementCvdInfo item)
            {
                return CalculateValue(item.UploadTotalByteDone);
            }


            public override ColumnInfo Clone()
            {
                return new DeviceUploadTotalByteDoneColumn(Visible) { DisplayName = DisplayName, Size = Size };
            }
        }

        /// <summary>
        /// Upload file counts follow the same pattern as the download file count columns, with a
        /// width of 65 and plain number text.
        /// </summary>
        [Serializable]
        public class DeviceUploadTotalFileCountColumn : GenericColumnInfo<ManagementCvdInfo>
        {
            public DeviceUploadTotalFileCountColumn(bool visible)
                : base(ElementProperties.CVD_CONTAINER_UPLOAD_TOTAL_FILE_COUNT, 65, visible) {}

            protected override string InnerCalculatePresentedString(ManagementCvdInfo item)
            {
                return item.UploadTotalCount.ToString();
            }


            public override ColumnInfo Clone()
            {
                return new DeviceUploadTotalFileCountColumn(Visible) { DisplayName = DisplayName, Size = Size };
            }
        }

        [Serializable]
        public class DeviceUploadTotalFileDoneColumn : GenericColumnInfo<ManagementCvdInfo>
        {
            public DeviceUploadTotalFileDoneColumn(bool visible)
                : base(ElementProperties.CVD_CONTAINER_UPLOAD_TOTAL_FILE_DONE, 65, visible) {}

            protected override string InnerCalculatePresentedString(ManagementCvdInfo item)
            {
                return item.UploadTotalDone.ToString();
            }


            public override ColumnInfo Clone()
            {
                return new DeviceUploadTotalFileDoneColumn(Visible) { DisplayName = DisplayName, Size = Size };
            }
        }

        [Serializable]
        public class DeviceLastDownloadTimeColumn : GenericColumnInfo<ManagementCvdInfo>
        {
            public DeviceLastDownloadTimeColumn(bool visible)
                : base(ElementProperties.CVD_CONTAINER_DOWNLOAD_TIME, 120, visible) {}

            protected override string InnerCalculatePresentedString(ManagementCvdInfo item)
            {
                // DateTime.MinValue means no download has been recorded and shows as empty; any
                // other time is shown in local time.
                if (item.LastDownloadTime.Equals(DateTime.MinValue))
                    return string.Empty;

                return item.LastDownloadTime.ToLocalTime().ToString();
            }


            public override ColumnInfo Clone()
            {
                return new DeviceLastDownloadTimeColumn(Visible) { DisplayName = DisplayName, Size = Size };
            }
        }

        /// <summary>
        /// Connect time uses the same rule as the other time columns: MinValue gives empty text and
        /// any other value is converted to local time.
        /// </summary>
        [Serializable]
        public class DeviceConnectTimeColumn : GenericColumnInfo<ManagementCvdInfo>
        {
            public DeviceConnectTimeColumn(bool visible)
                : base(ElementProperties.CVD_CONTAINER_CONNECT_TIME, 120, visible) {}

            protected override string InnerCalculatePresentedString(ManagementCvdInfo item)
            {
                if (item.ConnectTime.Equals(DateTime.MinValue))
                    return string.Empty;

                return item.ConnectTime.ToLocalTime().ToString();
            }


            public override ColumnInfo Clone()
            {
                return new DeviceConnectTimeColumn(Visible) { DisplayName = DisplayName, Size = Size };
            }
        }

        /// <summary>
        /// Container version text; a null value gives an empty cell.
        /// </summary>
        [Serializable]
        public class DeviceVersionColumn : GenericColumnInfo<ManagementCvdInfo>
        {
            public DeviceVersionColumn(bool visible)
                : base(ElementProperties.CVD_CONTAINER_VERSION, 120, visible) {}

            protected override string InnerCalculatePresentedString(ManagementCvdInfo item)
            {
                return item.ContainerVersion ?? string.Empty;
            }


            public override ColumnInfo Clone()
            {
                return new DeviceVersionColumn(Visible) { DisplayName = DisplayName, Size = Size };
            }
        }

        [Serializable]
        public class DeviceModelColumn : GenericColumnInfo<ManagementCvdInfo>
        {
            public DeviceModelColumn(bool visible)
                : base(ElementProperties.CVD_CONTAINER_MODEL_NAME, 120, visible) {}

            protected override string InnerCalculatePresentedString(ManagementCvdInfo item)
            {
                return item.ContainerModelName ?? string.Empty;
            }


            public override ColumnInfo Clone()
            {
                return new DeviceModelColumn(Visible) { DisplayName = DisplayName, Size = Size };
            }
        }

        /// <summary>
        /// Vendor name text; a null value gives an empty cell.
        /// </summary>
        [Serializable]
        public class DeviceVendorColumn : GenericColumnInfo<ManagementCvdInfo>
        {
            public DeviceVendorColumn(bool visible)
                : base(ElementProperties.CVD_VENDOR, 120, visible) {}

            protected override string InnerCalculatePresentedString(ManagementCvdInfo item)
            {
                return item.VendorName ?? string.Empty;
            }


            public override ColumnInfo Clone()
            {
                return new DeviceVendorColumn(Visible) { DisplayName = DisplayName, Size = Size };
            }
        }

        [Serializable]
        public class DeviceOsColumn : GenericColumnInfo<ManagementCvdInfo>
        {
            /// <summary>
            /// Lookup that turns the integer OsVersion into display text through
            /// IDisplayEnum&lt;int&gt;.ToString. It is kept per column instance and replaced in
            /// Refresh.
            /// </summary>
            private IDisplayEnum<int> displayEnum = new OSVersionStringEnum();

            public DeviceOsColumn(bool visible)
                : base(ElementProperties.CVD_OS_VERSION, 120, visible) { }

            protected override string InnerCalculatePresentedString(ManagementCvdInfo item)
            {
                return displayEnum.ToString(item.OsVersion);
            }

            /// <summary>
            /// The clone is built with the current Visible flag and copies Size through the
            /// initializer.
            /// </summary>
            public override ColumnInfo Clone()
            {
                return new DeviceOsColumn(Visible) { Size = Size };
            }

            /// <summary>
            /// Refresh swaps in a new OSVersionStringEnum instance; rows formatted after this call
            /// use the new lookup.
            /// </summary>
            public override void Refresh()
            {
                displayEnum = new OSVersionStringEnum();
            }
        }

        [Serializable]
        public class DeviceLaptopColumn : GenericColumnInfo<ManagementCvdInfo>
        {
            public DeviceLaptopColumn(bool visible)
                : base(ElementProperties.CVD_CONTAINER_LAPTOP, 120, visible) {}

            protected override string InnerCalculatePresentedString(ManagementCvdInfo item)
            {
                // The Laptop value is turned into text by
                // LaptopColumnHelper.GetLaptopDesktopString.
                return LaptopColumnHelper.GetLaptopDesktopString(item.Laptop);
            }


            public override ColumnInfo Clone()
            {
                return new DeviceLaptopColumn(Visible) { DisplayName = DisplayName, Size = Size };
            }
        }

        [Serializable]
        public class ComplianceColumn : GenericColumnInfo<ManagementCvdInfo>
        {
            public ComplianceColumn(bool visible)
                : base(ElementProperties.CVD_COMPLIANCE, 120, visible)
            { }

            protected override string InnerCalculatePresentedString(ManagementCvdInfo item)
            {
                // Compliance is only shown for CVDs that have an actual base image. Without one
                // the cell is empty; with one, a Compliance of 80 reads "80%".
                if (item.ActualBaseImage == null) return "";

                return item.Compliance + "%";
            }

            public override ColumnInfo Clone()
            {
                return new ComplianceColumn(Visible) { DisplayName = DisplayName, Size = Size };
            }
        }

        /// <summary>
        /// The build version column reads ProductVersion, with null shown as empty text, under the
        /// CVD_CONTAINER_PRODUCT_VERSION key.
        /// </summary>
        [Serializable]
        public class BuildVersionColumn : GenericColumnInfo<ManagementCvdInfo>
        {
            public BuildVersionColumn(bool visible)
                : base(ElementProperties.CVD_CONTAINER_PRODUCT_VERSION, visible) {}

            protected override string InnerCalculatePresentedString(ManagementCvdInfo cvdInfo)
            {
                return cvdInfo.ProductVersion ?? string.Empty;
            }


            public override ColumnInfo Clone()
            {
                return new BuildVersionColumn(Visible) { DisplayName = DisplayName, Size = Size };
            }
        }

        [Serializable]
        public class DeviceProxyColumn : GenericColumnInfo<ManagementCvdInfo>
        {
            public DeviceProxyColumn(bool visible)
                : base(ElementProperties.CVD_CONTAINER_PROXY, visible)
            {
                // PROXY_HEADER is the header icon; row icons come from CalculatePresentedIcon.
                DisplayIcon = IconsList.PROXY_HEADER;
            }

            protected override string InnerCalculatePresentedString(ManagementCvdInfo item)
            {
                // Nested choice: with Proxy off the text is "disabled" whatever ProxyPause holds;
                // with Proxy on, ProxyPause picks "paused" or "enabled".
                return item.Proxy ? item.ProxyPause ? ManagementStrings.ProxyStatePaused() : ManagementStrings.ProxyStateEnabled() : ManagementStrings.ProxyStateDisabled();
            }

            public override ColumnInfo Clone()
            {
                return new DeviceProxyColumn(Visible) { DisplayName = DisplayName, Size = Size };
            }

            public override ColumnType ColumnType { get { return ColumnType.Icon; } }

            /// <summary>
            /// The icon follows the same two flags as the text but has no picture for the disabled
            /// state.
            /// </summary>
            public override object CalculatePresentedIcon(object item)
            {

                ManagementCvdInfo cvdInfo = (ManagementCvdInfo) item;

                // With the proxy off the cell has no icon, and ProxyPause is not read.
                if( !cvdInfo.Proxy )
                {
                    return null;
                }

                return cvdInfo.ProxyPause ? IconsList.PROXY_PAUSE : IconsList.PROXY_ENABLED;

            }
        }

        /// <summary>
        /// Volume column whose filter can also cover Active Directory fields, chosen once in the
        /// constructor.
        /// </summary>
        [Serializable]
        public class VolumeColumn : GenericColumnInfo<ManagementCvdInfo>
        {
            /// <summary>
            /// Kept only so Clone can build a copy with the same filter list.
            /// </summary>
            private readonly bool includAdInformationFiltering;
            private readonly ElementProperties[] filterProperties;

            public override ElementProperties[] FilterProperties
            {
                get { return filterProperties; }
            }

            /// <summary>
            /// Quick search always uses CVD_VOLUME alone, even when the filter list also has the AD
            /// fields.
            /// </summary>
            public override ElementProperties[] QuickSearchProperties
            {
                get { return quickSearchProperties; }
            }

            private readonly ElementProperties[] quickSearchProperties = { ElementProperties.CVD_VOLUME };

            public VolumeColumn(bool visible, bool includAdInformationFiltering)
                : base(ElementProperties.CVD_VOLUME, 120, visible)
            {
                this.includAdInformationFiltering = includAdInformationFiltering;

                // With the flag set, filtering also covers AD domain, group and organizational
                // unit names, four properties in all; without it, only CVD_VOLUME.
                filterProperties = includAdInformationFiltering ? new[]
                    {
                        ElementProperties.CVD_VOLUME,
                        ElementProperties.CVD_CONTAINER_AD_DOMAIN_NAME, 
                        ElementProperties.CVD_CONTAINER_AD_GROUP_NAME,
                        ElementProperties.CVD_CONTAINER_AD_ORGANIZATIONAL_UNIT_NAME 
                    } : new[] {ElementProperties.CVD_VOLUME};
            }

            protected override string InnerCalculatePresentedString(ManagementCvdInfo item)
            {
                return item.Volume ?? string.Empty;
            }

            public override ColumnInfo Clone()
            {
                // Passes the stored flag back to the constructor, so the clone rebuilds the same
                // filter list.
                return new VolumeColumn(Visible, includAdInformationFiltering) { DisplayName = DisplayName, Size = Size };
            }
        }

        [Serializable]
        public class CommentColumn : GenericColumnInfo<ManagementCvdInfo>
        {
            public CommentColumn(bool visible)
                : base(ElementProperties.CVD_COMMENT, 130, visible) { }

            protected override string InnerCalculatePresentedString(ManagementCvdInfo item)
            {
                // Each carriage return and each line feed becomes its own space, so the cell stays
                // on one line. For example, "a\r\nb" becomes "a  b" with two spaces. A null
                // comment gives empty text.
                return item.Comment != null ? Regex.Replace(item.Comment, "\r|\n", " ") : string.Empty;
            }

            public override ColumnInfo Clone()
            {
                return new CommentColumn(Visible) { DisplayName = DisplayName, Size = Size };
            }
        }

        [Serializable]
        public class WebAccessColumn : GenericColumnInfo<ManagementCvdInfo>
        {
            public WebAccessColumn(bool visible)
                : base(ElementProperties.CVD_WEB_BLOCKED, 100, visible) { }

            protected override string InnerCalculatePresentedString(ManagementCvdInfo item)
            {
                // Boolean ToString, so the cell reads "True" or "False" and is not localized.
                return item.BlockWebAccess.ToString();
            }

            public override ColumnInfo Clone()
            {
                return new WebAccessColumn(Visible) { Visible = Visible, DisplayName = DisplayName, Size = Size };
            }
        }

        /// <summary>
        /// OS license type text; a null value gives an empty cell.
        /// </summary>
        [Serializable]
        public class OsLicenseColumn : GenericColumnInfo<ManagementCvdInfo>
        {
            public OsLicenseColumn(bool visible)
                : base(ElementProperties.CVD_OS_LIC_TYPE, visible) { }

            protected override string InnerCalculatePresentedString(ManagementCvdInfo item)
            {
                return item.OsLicenseType ?? string.Empty;
            }

            public override ColumnInfo Clone()
            {
                return new OsLicenseColumn(Visible) { DisplayName = DisplayName, Size = Size };
            }
        }

        /// <summary>
        /// Branch reflector name with a width of 100; a null value gives an empty cell.
        /// </summary>
        [Serializable]
        public class BRColumn : GenericColumnInfo<ManagementCvdInfo>
        {
            public BRColumn(bool visible)
                : base(ElementProperties.CVD_BRANCH_REFLECTOR_NAME, 100, visible) { }

            protected override string InnerCalculatePresentedString(ManagementCvdInfo item)
            {
                return item.BranchReflectorName ?? string.Empty;
            }

            public override ColumnInfo Clone()
            {
                return new BRColumn(Visible) { DisplayName = DisplayName, Size = Size };
            }
        }

        [Serializable]
        public class RateColumn : GenericColumnInfo<ManagementCvdInfo>
        {
            public RateColumn(bool visible)
                : base(ElementProperties.CVD_NET_RATE, 65, visible) { }

            protected override string InnerCalculatePresentedString(ManagementCvdInfo item)
            {
                // NetRate is turned into text by ByteUtil.GetDisplayRateString.
                return ByteUtil.GetDisplayRateString(item.NetRate);
            }

            public override ColumnInfo Clone()
            {
                return new RateColumn(Visible) { DisplayName = DisplayName, Size = Size };
            }

            /// <summary>
            /// Filterable returns false, so this column is not offered for filtering.
            /// </summary>
            public override bool Filterable { get { return false; } }
        }

        [Serializable]
        public class IpAddressV4Column : GenericColumnInfo<ManagementCvdInfo>
        {
            public IpAddressV4Column(bool visible)
                : base(ElementProperties.CVD_IP_ADDRESS_V4, 128, visible) { }

            protected override string InnerCalculatePresentedString(ManagementCvdInfo item)
            {
                // An IpAddressV4 of zero stands for no address and shows as empty text; any other
                // value is turned into text by NetUtils.DecodeSubnetMaskV4.
                return item.IpAddressV4 != 0 ? NetUtils.DecodeSubnetMaskV4(item.IpAddressV4) : string.Empty;
            }

            public override ColumnInfo Clone()
            {
                return new IpAddressV4Column(Visible) { DisplayName = DisplayName, Size = Size };
            }

            /// <summary>
            /// Like RateColumn, this column is marked as not filterable.
            /// </summary>
            public override bool Filterable { get { return false; } }
        }

        [Serializable]
        public class CvdAssignDateColumn : GenericColumnInfo<ManagementCvdInfo>
        {
            public CvdAssignDateColumn(bool visible)
                : base(ElementProperties.CVD_ASSIGN_DATE, 120, visible) { }

            protected override string InnerCalculatePresentedString(ManagementCvdInfo item)
            {
                // AssignDate is nullable, and null means no assignment date, giving an empty cell.
                if (item.AssignDate == null)
                    return string.Empty;

                // Only a set value gets here; it is converted to local time and formatted with the
                // current culture.
                return item.AssignDate.Value.ToLocalTime().ToString();
            }

            public override ColumnInfo Clone()
            {
                return new CvdAssignDateColumn(Visible) { DisplayName = DisplayName, Size = Size };
            }
        }

        /// <summary>
        /// Same rule as the assign date column, applied to the nullable ArchiveDate.
        /// </summary>
        [Serializable]
        public class CvdArchiveDateColumn : GenericColumnInfo<ManagementCvdInfo>
        {
            public CvdArchiveDateColumn(bool visible)
                : base(ElementProperties.CVD_ARCHIVE_DATE, 120, visible) { }

            protected override string InnerCalculatePresentedString(ManagementCvdInfo item)
            {
                if (item.ArchiveDate == null)
                    return string.Empty;

                return item.ArchiveDate.Value.ToLocalTime().ToString();
            }

            public override ColumnInfo Clone()
            {
                return new CvdArchiveDateColumn(Visible) { DisplayName = DisplayName, Size = Size };
            }
        }

        #endregion

        #region Abstract and Virtual

        /// <summary>
        /// Gives the item type name for one or for several items, "CVD" or "CVDs". These strings
        /// are fixed and not localized.
        /// </summary>
        protected override string GetTypeName(bool isMultiple)
        {
            return isMultiple ? "CVDs" : "CVD";
        }

        /// <summary>
        /// Activating a row goes to the show-properties handlers with that row's item; with no
        /// handler attached, nothing happens.
        /// </summary>
        protected override void RowDefaultAction(ManagementCvdInfo item)
        {
            if (showPropertiesAction != null) showPropertiesAction(item);
        }

        #endregion

        #region IView methods

        /// <summary>
        /// Expects a non-empty selection and passes only item [0] of the list from
        /// GetSelectedDomainObjects, so properties are shown for a single CVD.
        /// </summary>
        protected void OnShowPropertiesAction()
        {
            if (showPropertiesAction != null) showPropertiesAction(GetSelectedDomainObjects()[0]);
        }

        /// <summary>
        /// Passes the whole selection list to the remove handlers as returned, with no check on its
        /// size.
        /// </summary>
        protected void OnRemoveAction()
        {
            if (removeAction != null) removeAction(GetSelectedDomainObjects());
        }

        /// <summary>
        /// Passes the whole selection list to the view-history handlers; nothing happens when no
        /// handler is attached.
        /// </summary>
        protected void OnViewHistoryAction()
        {
            if (viewHistoryAction != null) viewHistoryAction(GetSelectedDomainObjects());
        }

        /// <summary>
        /// Raises MoveVolumeAction with the selected items. The method name differs from the event
        /// name, so find callers by the method name.
        /// </summary>
        protected void OnMoveAction()
        {
            if (moveVolumeAction != null) moveVolumeAction(GetSelectedDomainObjects());
        }

        #endregion
    }
}
