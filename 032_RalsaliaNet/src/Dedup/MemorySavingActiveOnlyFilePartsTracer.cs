/*
 * Releases a traced file's state once the file is finished. Under the shared Sync lock, the path
 * is turned into its signature and the base overload does the disposal. A verbose line is logged
 * only when that overload returned a state.
 */
namespace Ralsalia.Net.Dedup
{
    using Ralsalia.Common;
    using Ralsalia.Common.FileSystem;
    using Ralsalia.Common.Logger;
    using Ralsalia.Common.Signatures;

    public class MemorySavingActiveOnlyFilePartsTracer : FilePartsTracer
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(MemorySavingActiveOnlyFilePartsTracer));

        public override void DisposeResource(FileProperties properties, bool wasFileSkipped)
        {
            // Holding Sync makes the signature lookup and the disposal one step for every thread
            // that uses the same tracer.
            lock (Sync)
            {
                Signature pathSignature = PathToSignature(properties.path);
                FileState state = DisposeResource(properties, pathSignature);
                if (logger.IsVerboseEnabled && state != null)
                {
                    logger.VerboseFormat(
                                            "Disposed complete file state, path: {0}",
                                            properties);
                }
            }
        }
    }
}
