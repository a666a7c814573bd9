namespace Management.Wpf
{
    using Ralsalia.Common;

    /// <summary>
    /// Audit entries use the same mapping. Ids and operation codes take whole numbers, and times
    /// take dates.
    /// </summary>
    [ColumnFilterType(ElementProperties.AuditEventId)]
    public class AuditEventIdControlHandler : NumericIntControlHandler
    {
        protected override ElementProperties FieldCode{ get { return ElementProperties.AuditEventId; } }
    }

    [ColumnFilterType(ElementProperties.AuditEventTime)]
    public class AuditEventTimeControlHandler : DateControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.AuditEventTime; } }
    }

    /// <summary>
    /// The operation text and the operation code are two separate columns, each with its own
    /// editor.
    /// </summary>
    [ColumnFilterType(ElementProperties.AuditEventOperation)]
    public class AuditEventOperationControlHandler : StringControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.AuditEventOperation; } }
    }

    [ColumnFilterType(ElementProperties.AuditEventOperationCode)]
    public class AuditEventOperationCodeControlHandler : NumericIntControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.AuditEventOperationCode; } }
    }

    [ColumnFilterType(ElementProperties.AuditEventDetails)]
    public class AuditEventDetailsControlHandler : StringControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.AuditEventDetails; } }
    }

    [ColumnFilterType(ElementProperties.AuditEventUsername)]
    public class AuditEventUsernameControlHandler : StringControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.AuditEventUsername; } }
    }
}
