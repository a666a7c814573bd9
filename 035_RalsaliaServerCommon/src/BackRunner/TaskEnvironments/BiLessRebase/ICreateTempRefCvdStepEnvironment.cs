using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.Stores;

namespace Ralsalia.Server.Common.BackRunner.TaskEnvironments.BiLessRebase
{
    /// <summary>
    /// Creates a temporary reference CVD, and uses it to attach a previously create CVD
    /// </summary>
    public interface ICreateTempRefCvdStepEnvironment : ISetCvdStepEnvironment
    {
        /// <summary>
        /// Through the inherited write-only CvdId setter, this step passes a CVD id back to its
        /// host.
        /// </summary>
        ICvdStore CvdStore { get; }
        ContainerId ContainerId { get; }
        PolicyIdentifier PolicyIdentifier { get; }
        int VolumeId { get; }

    }
}
