/*
 * Declares the filter handlers for container (Cvd) columns, binding each ElementProperties code to
 * a base handler that matches the column's value kind. The kinds used are integer or float
 * numbers, strings, dates, a bool, and display enums in a single-argument and a two-argument form.
 * No class adds behaviour of its own: each only names its code twice, once in the ColumnFilterType
 * attribute and once in the FieldCode override. The two are identical in every class here, and
 * adding a column means adding another such pair with both set alike.
 */
namespace Management.Wpf
{
    using Ralsalia.Common;
    using Ralsalia.Common.Resources.DisplayEnums;
    using Ralsalia.Common.SerializedObjects;
    using Ralsalia.Management.Common.DisplayEnum;

    [ColumnFilterType(ElementProperties.CVD_CONTAINER_UPLOAD_TOTAL_FILE_DONE)]
    public class CvdContainerUploadTotalFileDoneControlHandler : NumericIntControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.CVD_CONTAINER_UPLOAD_TOTAL_FILE_DONE; } }
    }

    /// <summary>
    /// Byte totals use the float handler. The file totals next to them (upload done, download count
    /// and download done) use the integer handler. Keep that split when adding another transfer
    /// counter.
    /// </summary>
    [ColumnFilterType(ElementProperties.CVD_CONTAINER_DOWNLOAD_TOTAL_BYTE_COUNT)]
    public class CvdContainerDownloadTotalByteCountControlHandler : NumericFloatControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.CVD_CONTAINER_DOWNLOAD_TOTAL_BYTE_COUNT; } }
    }

    [ColumnFilterType(ElementProperties.CVD_CONTAINER_DOWNLOAD_TOTAL_BYTE_DONE)]
    public class CvdContainerDownloadTotalByteDoneControlHandler : NumericFloatControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.CVD_CONTAINER_DOWNLOAD_TOTAL_BYTE_DONE; } }
    }

    [ColumnFilterType(ElementProperties.CVD_CONTAINER_DOWNLOAD_TOTAL_FILE_COUNT)]
    public class CvdContainerDownloadTotalFileCountControlHandler : NumericIntControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.CVD_CONTAINER_DOWNLOAD_TOTAL_FILE_COUNT; } }
    }

    [ColumnFilterType(ElementProperties.CVD_CONTAINER_DOWNLOAD_TOTAL_FILE_DONE)]
    public class CvdContainerDownloadTotalFileDoneControlHandler : NumericIntControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.CVD_CONTAINER_DOWNLOAD_TOTAL_FILE_DONE; } }
    }

    [ColumnFilterType(ElementProperties.CVD_VOLUME)]
    public class CvdVolumeControlHandler : StringControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.CVD_VOLUME; } }
    }

    [ColumnFilterType(ElementProperties.CVD_VENDOR)]
    public class CvdContainerVendorControlHandler : StringControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.CVD_VENDOR; } }
    }

    /// <summary>
    /// The OS version column uses the single-argument display-enum handler, which is given only the
    /// display enum. The laptop, proxy and connection-state handlers below instead also name a
    /// separate value type.
    /// </summary>
    [ColumnFilterType(ElementProperties.CVD_OS_VERSION)]
    public class CvdContainerOsControlHandler : DisplayIntEnumControlHandler<OSVersionStringEnum>
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.CVD_OS_VERSION; } }
    }

    [ColumnFilterType(ElementProperties.CVD_CONTAINER)]
    public class CvdContainerControlHandler : StringControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.CVD_CONTAINER; } }
    }

    /// <summary>
    /// The machine type display enum lists the laptop and desktop states of the bool value.
    /// </summary>
    [ColumnFilterType(ElementProperties.CVD_CONTAINER_LAPTOP)]
    public class CvdContainerLaptopControlHandler : DisplayEnumControlHandler<MachineTypeStringEnum, bool>
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.CVD_CONTAINER_LAPTOP; } }
    }

    /// <summary>
    /// Two-argument form: ProxyStateDisplayEnum is the display side and ProxyState the value type
    /// of the proxy column.
    /// </summary>
    [ColumnFilterType(ElementProperties.CVD_CONTAINER_PROXY)]
    public class CvdContainerProxyControlHandler : DisplayEnumControlHandler<ProxyStateDisplayEnum, ProxyState>
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.CVD_CONTAINER_PROXY; } }
    }

    [ColumnFilterType(ElementProperties.CVD_CONTAINER_MODEL_NAME)]
    public class CvdContainerModelControlHandler : StringControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.CVD_CONTAINER_MODEL_NAME; } }
    }

    [ColumnFilterType(ElementProperties.CVD_CONTAINER_VERSION)]
    public class CvdContainerVersionControlHandler : StringControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.CVD_CONTAINER_VERSION; } }
    }

    [ColumnFilterType(ElementProperties.CVD_CONTAINER_PRODUCT_VERSION)]
    public class CvdContainerProductVersionControlHandler : StringControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.CVD_CONTAINER_PRODUCT_VERSION; } }
    }

    /// <summary>
    /// Download and connect times share the DateControlHandler base with the event, report and
    /// transaction time columns declared alongside.
    /// </summary>
    [ColumnFilterType(ElementProperties.CVD_CONTAINER_DOWNLOAD_TIME)]
    public class CvdContainerDownloadTimeControlHandler : DateControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.CVD_CONTAINER_DOWNLOAD_TIME; } }
    }

    [ColumnFilterType(ElementProperties.CVD_CONTAINER_CONNECT_TIME)]
    public class CvdContainerConnectTimeControlHandler : DateControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.CVD_CONTAINER_CONNECT_TIME; } }
    }

    /// <summary>
    /// The attribute code names a connection state, but the generic pair is the composite container
    /// state: ContainerCompositeStateDisplayEnum with ContainerCompositeState. Changing either
    /// argument alone breaks the pairing the other classes follow.
    /// </summary>
    [ColumnFilterType(ElementProperties.CVD_CONTAINER_CONNECTION_STATE)]
    public class CvdContainerStateControlHandler : DisplayEnumControlHandler<ContainerCompositeStateDisplayEnum, ContainerCompositeState>
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.CVD_CONTAINER_CONNECTION_STATE; } }
    }

    /// <summary>
    /// Operation progress and net rate are filtered through the integer handler, unlike the
    /// float-based byte totals above.
    /// </summary>
    [ColumnFilterType(ElementProperties.CVD_CONTAINER_OPERATION_PROGRESS)]
    public class CvdContainerOperationProgressControlHandler : NumericIntControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.CVD_CONTAINER_OPERATION_PROGRESS; } }
    }

    [ColumnFilterType(ElementProperties.CVD_NET_RATE)]
    public class CvdNetRateControlHandler : NumericIntControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.CVD_NET_RATE; } }
    }

    /// <summary>
    /// The IPv4 address goes through the same string handler as names and comments. None of these
    /// files has an address-specific handler.
    /// </summary>
    [ColumnFilterType(ElementProperties.CVD_IP_ADDRESS_V4)]
    public class CvdIpAddressV4ControlHandler : StringControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.CVD_IP_ADDRESS_V4; } }    
    }

    /// <summary>
    /// Branch reflector name and id are declared as a pair: the name as a string column, the id as
    /// an integer column.
    /// </summary>
    [ColumnFilterType(ElementProperties.CVD_BRANCH_REFLECTOR_NAME)]
    public class CvdBrNameControlHandler : StringControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.CVD_BRANCH_REFLECTOR_NAME; } }       
    }

    [ColumnFilterType(ElementProperties.CVD_BRANCH_REFLECTOR_ID)]
    public class CvdBrIdControlHandler : NumericIntControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.CVD_BRANCH_REFLECTOR_ID; } }      
    }

    [ColumnFilterType(ElementProperties.CVD_COMMENT)]
    public class CvdCommentControlHandler : StringControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.CVD_COMMENT; } }      
    }

    [ColumnFilterType(ElementProperties.CVD_OS_LIC_TYPE)]
    public class CvdOsLicTypeControlHandler : StringControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.CVD_OS_LIC_TYPE; } }      
    }

    [ColumnFilterType(ElementProperties.CVD_ASSIGN_DATE)]
    public class CvdAssignDateControlHandler : StringControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.CVD_ASSIGN_DATE; } }       
    }

    [ColumnFilterType(ElementProperties.CVD_ARCHIVE_DATE)]
    public class CvdArchiveDateControlHandler : StringControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.CVD_ARCHIVE_DATE; } }      
    }

    /// <summary>
    /// The alarm state uses the bool handler, the same base as the event acknowledgement and server
    /// SSL columns.
    /// </summary>
    [ColumnFilterType(ElementProperties.CVD_ALARM_STATE)]
    public class CvdAlarmStateControlHandler : BoolControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.CVD_ALARM_STATE; } }        
    }
}
