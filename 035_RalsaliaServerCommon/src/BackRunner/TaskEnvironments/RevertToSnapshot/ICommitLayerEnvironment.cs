/*
 * Adds to flattening a CVD id and its pre-revert version and upload time, all read-only here.
 */
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.BackRunner.TaskEnvironments.RevertToSnapshot
{
    public interface ICommitLayerEnvironment : IFlatteningEnvironment
    {
        ImageVersion PreRevertCvdVersion { get;  }
        System.DateTime PreRevertCvdUploadTime { get; }

        PvdId CvdId { get; }
    }
}
