namespace Ralsalia.Server.Common.Database
{
    /// <summary>
    /// Which optional columns a batch of audit events fills, so the insert names only those.
    /// </summary>
    public class AuditEventRequiredColumns
    {
        public bool ContainerIdNeeded { get; set; }
        public bool BaseImageIdNeeded { get; set; }
        public bool CvdIdNeeded { get; set; }
        public bool PolicyIdNeeded { get; set; }
        public bool BiRulesIdNeeded { get; set; }
        public bool TaskIdNeeded { get; set; }
    }
}
