namespace Ralsalia.Management.Common
{
    /// <summary>
    /// The kind of a timeline entry, one for each TimelineInfo subclass.
    /// </summary>
    public enum TimelineType
    {
        Event,
        Assignment,
        Task,
        DataTransaction,
        Snapshot,
        Alarm,
        AuditEvent
    }
}
