using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.BackRunner.TaskEnvironments.BiLessRebase
{
    /// <summary>
    /// Extract properties on an existing CVD
    /// </summary>
    public interface IExtractCvdPropertiesStepEnvironment : IStepServerCommonEnvironment
    {
        PvdId CvdId { get; }
        /// <summary>
        /// Both outputs are write-only, so the policy and volume go back to the host.
        /// </summary>
        PolicyIdentifier PolicyIdentifier { set; }
        int VolumeId { set; }
    }
}
