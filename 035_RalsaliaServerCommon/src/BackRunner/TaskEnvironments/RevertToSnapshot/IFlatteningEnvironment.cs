/*
 * Base for revert steps that work on a flattening file system together with extended archive
 * information, both read-only.
 */
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.FileSystem.Flattening;

namespace Ralsalia.Server.Common.BackRunner.TaskEnvironments.RevertToSnapshot
{
    public interface IFlatteningEnvironment : IStepServerCommonEnvironment
    {
        IFlatteningFileSystem FlatteningFileSystem { get;}

        ExtendedArchiveInfo ArchiveInfo { get; }
    }
}
