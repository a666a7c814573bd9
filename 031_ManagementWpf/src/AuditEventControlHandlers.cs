/*
 * Declares one column-filter handler per audit-event column. Each class pairs an ElementProperties
 * code with a base handler chosen by the column's value kind: integer, date or string. In every
 * class the ColumnFilterType attribute and the FieldCode override carry the same code, so a copied
 * or retargeted class needs both changed together.
 */
namespace Management.Wpf
{
    using Ralsalia.Common;

    [ColumnFilterType(ElementProperties.AUDITEVENT_ID)]
    public class AuditEventIdControlHandler : NumericIntControlHandler
    {
        protected override ElementProperties FieldCode{ get { return ElementProperties.AUDITEVENT_ID; } }
    }

    [ColumnFilterType(ElementProperties.AUDITEVENT_TIME)]
    public class AuditEventTimeControlHandler : DateControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.AUDITEVENT_TIME; } }
    }

    [ColumnFilterType(ElementProperties.AUDITEVENT_OPERATION)]
    public class AuditEventOperationControlHandler : StringControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.AUDITEVENT_OPERATION; } }
    }

    /// <summary>
    /// Pairs with the operation column above. That column is filtered as text through the string
    /// handler, while this code column goes through the integer handler.
    /// </summary>
    [ColumnFilterType(ElementProperties.AUDITEVENT_OPERATION_CODE)]
    public class AuditEventOperationCodeControlHandler : NumericIntControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.AUDITEVENT_OPERATION_CODE; } }
    }

    [ColumnFilterType(ElementProperties.AUDITEVENT_DETAILS)]
    public class AuditEventDetailsControlHandler : StringControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.AUDITEVENT_DETAILS; } }
    }

    [ColumnFilterType(ElementProperties.AUDITEVENT_USERNAME)]
    public class AuditEventUsernameControlHandler : StringControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.AUDITEVENT_USERNAME; } }
    }
}
