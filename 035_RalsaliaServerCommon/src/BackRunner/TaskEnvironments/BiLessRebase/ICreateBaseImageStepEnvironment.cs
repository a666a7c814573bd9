/*
 * Supplies a base-image step with storage operations, time and a CVD with its obsolete flag;
 * BiIdentifier is write-only, the way out for an image id.
 */
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Time;
using Ralsalia.Server.Common.Database;

namespace Ralsalia.Server.Common.BackRunner.TaskEnvironments.BiLessRebase
{
    public interface ICreateBaseImageStepEnvironment : IStepServerCommonEnvironment
    {
        IManagementStorageOperations ManagementStorageOperations { get; }

        ITimeService TimeService { get; }

        PvdId CvdId { get; }
        bool IsCvdObsolete { get; }
        ImageIdentifier BiIdentifier { set; }

    }
}
