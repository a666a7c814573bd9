namespace Management.Wpf
{
    using Ralsalia.Common;
    using Ralsalia.Common.Resources.DisplayEnums;
    using Ralsalia.Common.SerializedObjects;
    using Ralsalia.Management.Common.DisplayEnum;

    /// <summary>
    /// Each handler pairs the column named in its attribute with an editor type through its base
    /// class. The attribute value and FieldCode should name the same column. If they differ, the
    /// handler is found under one column but reports another.
    /// </summary>
    [ColumnFilterType(ElementProperties.CvdContainerUploadTotalFileDone)]
    public class CvdContainerUploadTotalFileDoneControlHandler : NumericIntControlHandler
    {
        /// <summary>
        /// This returns the same column as the attribute above. Keep the two in step when renaming
        /// or copying a handler.
        /// </summary>
        protected override ElementProperties FieldCode { get { return ElementProperties.CvdContainerUploadTotalFileDone; } }
    }

    /// <summary>
    /// Byte totals use the decimal editor, while file totals use the whole-number editor. Changing
    /// the base class changes which values a filter will accept.
    /// </summary>
    [ColumnFilterType(ElementProperties.CvdContainerDownloadTotalByteCount)]
    public class CvdContainerDownloadTotalByteCountControlHandler : NumericFloatControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.CvdContainerDownloadTotalByteCount; } }
    }

    [ColumnFilterType(ElementProperties.CvdContainerDownloadTotalByteDone)]
    public class CvdContainerDownloadTotalByteDoneControlHandler : NumericFloatControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.CvdContainerDownloadTotalByteDone; } }
    }

    [ColumnFilterType(ElementProperties.CvdContainerDownloadTotalFileCount)]
    public class CvdContainerDownloadTotalFileCountControlHandler : NumericIntControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.CvdContainerDownloadTotalFileCount; } }
    }

    [ColumnFilterType(ElementProperties.CvdContainerDownloadTotalFileDone)]
    public class CvdContainerDownloadTotalFileDoneControlHandler : NumericIntControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.CvdContainerDownloadTotalFileDone; } }
    }

    [ColumnFilterType(ElementProperties.CvdVolume)]
    public class CvdVolumeControlHandler : StringControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.CvdVolume; } }
    }

    [ColumnFilterType(ElementProperties.CvdContainerVendor)]
    public class CvdContainerVendorControlHandler : StringControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.CvdContainerVendor; } }
    }

    /// <summary>
    /// The OS column is filtered through a display enum that carries only its own type argument. It
    /// has no separate value type, unlike the two-argument handlers below.
    /// </summary>
    [ColumnFilterType(ElementProperties.CvdContainerOS)]
    public class CvdContainerOsControlHandler : DisplayIntEnumControlHandler<OSVersionStringEnum>
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.CvdContainerOS; } }
    }

    [ColumnFilterType(ElementProperties.CvdContainer)]
    public class CvdContainerControlHandler : StringControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.CvdContainer; } }
    }

    /// <summary>
    /// Here the underlying value type is bool?, so the listed states cover true, false and no
    /// value. Using the plain bool editor would drop the no-value case.
    /// </summary>
    [ColumnFilterType(ElementProperties.CvdContainerLaptop)]
    public class CvdContainerLaptopControlHandler : DisplayEnumControlHandler<NullableMachineTypeStringEnum, bool?>
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.CvdContainerLaptop; } }
    }

    /// <summary>
    /// The list shows ProxyStateDisplayEnum entries, while the filter value is a ProxyState. Both
    /// types must list matching members.
    /// </summary>
    [ColumnFilterType(ElementProperties.CvdContainerProxy)]
    public class CvdContainerProxyControlHandler : DisplayEnumControlHandler<ProxyStateDisplayEnum, ProxyState>
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.CvdContainerProxy; } }
    }

    [ColumnFilterType(ElementProperties.CvdContainerModel)]
    public class CvdContainerModelControlHandler : StringControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.CvdContainerModel; } }
    }

    [ColumnFilterType(ElementProperties.CvdContainerVersion)]
    public class CvdContainerVersionControlHandler : StringControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.CvdContainerVersion; } }
    }

    [ColumnFilterType(ElementProperties.CvdContainerProductVersion)]
    public class CvdContainerProductVersionControlHandler : StringControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.CvdContainerProductVersion; } }
    }

    [ColumnFilterType(ElementProperties.CvdContainerDownloadTime)]
    public class CvdContainerDownloadTimeControlHandler : DateControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.CvdContainerDownloadTime; } }
    }

    [ColumnFilterType(ElementProperties.CvdContainerConnectTime)]
    public class CvdContainerConnectTimeControlHandler : DateControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.CvdContainerConnectTime; } }
    }

    /// <summary>
    /// The display enum and ContainerCompositeState must stay aligned, or some states cannot be
    /// picked in the filter.
    /// </summary>
    [ColumnFilterType(ElementProperties.CvdContainerState)]
    public class CvdContainerStateControlHandler : DisplayEnumControlHandler<ContainerCompositeStateDisplayEnum, ContainerCompositeState>
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.CvdContainerState; } }
    }

    [ColumnFilterType(ElementProperties.CvdContainerOperationProgress)]
    public class CvdContainerOperationProgressControlHandler : NumericIntControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.CvdContainerOperationProgress; } }
    }

    [ColumnFilterType(ElementProperties.CvdNetRate)]
    public class CvdNetRateControlHandler : NumericIntControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.CvdNetRate; } }
    }

    [ColumnFilterType(ElementProperties.CvdIpAddressV4)]
    public class CvdIpAddressV4ControlHandler : StringControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.CvdIpAddressV4; } }    
    }

    [ColumnFilterType(ElementProperties.CvdBrName)]
    public class CvdBrNameControlHandler : StringControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.CvdBrName; } }       
    }

    [ColumnFilterType(ElementProperties.CvdBrId)]
    public class CvdBrIdControlHandler : NumericIntControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.CvdBrId; } }      
    }

    [ColumnFilterType(ElementProperties.CvdComment)]
    public class CvdCommentControlHandler : StringControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.CvdComment; } }      
    }

    [ColumnFilterType(ElementProperties.CvdOsLicType)]
    public class CvdOsLicTypeControlHandler : StringControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.CvdOsLicType; } }      
    }

    /// <summary>
    /// This column is named as a date but is edited as free text, so date range filtering does not
    /// apply to it.
    /// </summary>
    [ColumnFilterType(ElementProperties.CvdAssignDate)]
    public class CvdAssignDateControlHandler : StringControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.CvdAssignDate; } }       
    }

    /// <summary>
    /// The class name says date, but the column is ArchiveServersID, and it is edited as text.
    /// </summary>
    [ColumnFilterType(ElementProperties.CvdArchiveServersID)]
    public class CvdArchiveDateControlHandler : StringControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.CvdArchiveServersID; } }      
    }

    /// <summary>
    /// The attribute and FieldCode use AlarmState without the Cvd prefix that the other columns in
    /// this file carry. Renaming that member affects every handler that refers to it.
    /// </summary>
    [ColumnFilterType(ElementProperties.AlarmState)]
    public class CvdAlarmStateControlHandler : BoolControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.AlarmState; } }        
    }
}
