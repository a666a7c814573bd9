/*
 * Declares the filter handlers for report columns, mapping each ElementProperties code to a base
 * handler. The id is an integer, name, details and user are strings, and the creation time is a
 * date. Status and type use display enums. Each class repeats its code in the attribute and in
 * FieldCode, and the two match in every class.
 */
namespace Management.Wpf
{
    using Ralsalia.Common;
    using Ralsalia.Common.Resources.DisplayEnums;
    using Ralsalia.Common.SerializedObjects;
    using Ralsalia.Management.Common.DisplayEnum;

    [ColumnFilterType(ElementProperties.REPORT_ID)]
    public class ReportIdControlHandler : NumericIntControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.REPORT_ID; } }
    }

    [ColumnFilterType(ElementProperties.REPORT_NAME)]
    public class ReportNameControlHandler : StringControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.REPORT_NAME; } }
    }

    [ColumnFilterType(ElementProperties.REPORT_DETAILS)]
    public class ReportDetailsControlHandler : StringControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.REPORT_DETAILS; } }
    }

    [ColumnFilterType(ElementProperties.REPORT_USER)]
    public class ReportUserControlHandler : StringControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.REPORT_USER; } }
    }

    [ColumnFilterType(ElementProperties.REPORT_CREATED)]
    public class ReportCreationControlHandler : DateControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.REPORT_CREATED; } }
    }

    /// <summary>
    /// Status uses the single-argument DisplayIntEnumControlHandler with only
    /// ReportStatusStringEnum. Type below uses the two-argument form, which adds ReportType as its
    /// value type.
    /// </summary>
    [ColumnFilterType(ElementProperties.REPORT_STATUS)]
    public class ReportStatusControlHandler : DisplayIntEnumControlHandler<ReportStatusStringEnum>
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.REPORT_STATUS; } }
    }

    [ColumnFilterType(ElementProperties.REPORT_TYPE)]
    public class ReportTypeControlHandler : DisplayEnumControlHandler<ReportTypeStringEnum, ReportType>
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.REPORT_TYPE; } }
    }
}
