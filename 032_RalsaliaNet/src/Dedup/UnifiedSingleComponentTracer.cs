/*
 * Adapts a FilePartsTracer for callers that treat each file as one unit: arrival and validation
 * reports are applied to both the data and the metadata part, while queries are passed to the
 * inner tracer.
 */
namespace Ralsalia.Net.Dedup
{
    using Ralsalia.Common.FileSystem;
    using Ralsalia.Common.Signatures;
    using Ralsalia.Net.DataTransfer;

    public class UnifiedSingleComponentTracer
    {
        private readonly FilePartsTracer innerTracer;

#region RemoteStateReporting

        public UnifiedSingleComponentTracer(FilePartsTracer innerTracer)
        {
            this.innerTracer = innerTracer;
            // Set once here; this wrapper never turns it back on.
            innerTracer.StateReporting = false;
        }

        public void ReportPartArrived(FileProperties properties)
        {
            bool success;

            // Each report returns a pending change that is committed at once; the success flags
            // are ignored.
            innerTracer.ReportFilePartHasArrived(properties, StreamType.FileData, out success).Commit();
            innerTracer.ReportFilePartHasArrived(properties, StreamType.FileMeta, out success).Commit();
        }

#endregion RemoteStateReporting

#region LocalStateReporting

        public void ReportPartValidated(FileProperties properties)
        {
            innerTracer.DataPartValidated(properties);
            innerTracer.MetaPartValidated(properties);
        }

        public bool IsArrived(FileProperties properties)
        {
            return innerTracer.IsAllPartsArrived(properties);
        }

        public bool IsValidated(FileProperties properties)
        {
            // Only the data part is checked, although ReportPartValidated marks both parts.
            return innerTracer.IsDataPartValidated(properties);
        }

        public void DisposeResource(FileProperties properties, bool wasFileSkipped)
        {
            innerTracer.DisposeResource(properties, wasFileSkipped);
        }

        public bool Stop(bool isSuccess)
        {
            return innerTracer.Stop(isSuccess);
        }

#endregion LocalStateReporting

        /// <summary>
        /// Exposes the inner tracer's lock so a caller can group several calls into one atomic
        /// step.
        /// </summary>
        public object Sync
        {
            get { return innerTracer.Sync; }
        }

    }
}
