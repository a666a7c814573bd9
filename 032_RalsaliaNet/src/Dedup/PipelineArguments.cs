/*
 * Carries the staging area, environment, file constructor and context id that the PipelineBase
 * constructor copies into every station's protected fields.
 */
namespace Ralsalia.Net.Dedup
{
    using Ralsalia.Common.Dedup;
    using Ralsalia.Common.FileSystem;
    using Ralsalia.Common.SerializedObjects;

    public class PipelineArguments
    {
        public IStagingArea StagingArea { get; set; }

        public INetEnvironment NetEnvironment { get; set; }

        public IFileConstructor FileConstructor { get; set; }

        public PvdId ContextId { get; set; }
    }
}
