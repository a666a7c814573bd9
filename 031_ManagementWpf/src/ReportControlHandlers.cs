namespace Management.Wpf
{
    using Ralsalia.Common;
    using Ralsalia.Common.Resources.DisplayEnums;
    using Ralsalia.Common.SerializedObjects;
    using Ralsalia.Management.Common.DisplayEnum;

    [ColumnFilterType(ElementProperties.ReportId)]
    public class ReportIdControlHandler : NumericIntControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.ReportId; } }
    }

    [ColumnFilterType(ElementProperties.ReportName)]
    public class ReportNameControlHandler : StringControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.ReportName; } }
    }

    [ColumnFilterType(ElementProperties.ReportDetails)]
    public class ReportDetailsControlHandler : StringControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.ReportDetails; } }
    }

    [ColumnFilterType(ElementProperties.ReportUser)]
    public class ReportUserControlHandler : StringControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.ReportUser; } }
    }

    [ColumnFilterType(ElementProperties.ReportCreation)]
    public class ReportCreationControlHandler : DateControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.ReportCreation; } }
    }

    /// <summary>
    /// Report status uses the integer display enum. Report type maps to the ReportType value type.
    /// </summary>
    [ColumnFilterType(ElementProperties.ReportStatus)]
    public class ReportStatusControlHandler : DisplayIntEnumControlHandler<ReportStatusStringEnum>
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.ReportStatus; } }
    }

    /// <summary>
    /// ReportTypeStringEnum entries must line up with ReportType members.
    /// </summary>
    [ColumnFilterType(ElementProperties.ReportType)]
    public class ReportTypeControlHandler : DisplayEnumControlHandler<ReportTypeStringEnum, ReportType>
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.ReportType; } }
    }
}
